/*
 * DTOs of textbook volumes (VolumesAppService implements no interface of its own).
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities;

namespace RenraTia.TextbookInfo;

/// <summary>
/// Volume contracts sit between textbook and unit. Each volume belongs to a textbook by TextbookId
/// and holds an optional subject, grade and term numbers, and a non-nullable cover id. The list row
/// adds the volume's unit count. The update input adds the concurrency stamp last read. The filters
/// bound grade and term with Min/Max pairs and narrow by textbook, subject or publishing house, and
/// the Excel download adds a token to those same filters.
/// </summary>
public class VolumeDto : FullAuditedEntityDto<int>, IHasConcurrencyStamp
{
    public int TextbookId { get; set; }
    /// <summary>
    /// Nullable here, while textbooks and units use a plain int, so a volume may be stored without
    /// a subject of its own.
    /// </summary>
    public int? SubjectId { get; set; }
    public string? Name { get; set; }
    public string? ShortName { get; set; }
    public int Sort { get; set; }
    /// <summary>
    /// Not nullable, so an unset cover is Guid.Empty.
    /// </summary>
    public Guid CoverId { get; set; }
    public bool Published { get; set; }
    public int ActualId { get; set; }
    public int GradeNo { get; set; }
    public int TermNo { get; set; }
    public string? Description { get; set; }
    public string ConcurrencyStamp { get; set; } = null!;
}

/// <summary>
/// Export row without TextbookId, SubjectId or audit fields.
/// </summary>
public class VolumeExcelDto
{
    public string? Name { get; set; }
    public string? ShortName { get; set; }
    public int Sort { get; set; }
    public string? Description { get; set; }
    public Guid CoverId { get; set; }
    public bool Published { get; set; }
    public int ActualId { get; set; }
    public int GradeNo { get; set; }
    public int TermNo { get; set; }
}

public class VolumeWithNavigationPropertiesDto
{
    public VolumeDto Volume { get; set; } = null!;
    public TextbookDto? Textbook { get; set; }
    public SubjectDto? Subject { get; set; }
    /// <summary>
    /// Not part of VolumeDto; it exists only on this list row.
    /// </summary>
    public int UnitCount { get; set; }
}

public class VolumeCreateDto
{
    public int TextbookId { get; set; }
    public int? SubjectId { get; set; }
    public string? Name { get; set; }
    public string? ShortName { get; set; }
    public int Sort { get; set; }
    public Guid CoverId { get; set; }
    public bool Published { get; set; }
    public int ActualId { get; set; }
    public int GradeNo { get; set; }
    public int TermNo { get; set; }
    public string? Description { get; set; }
}

public class VolumeUpdateDto : VolumeCreateDto, IHasConcurrencyStamp
{
    public string ConcurrencyStamp { get; set; } = null!;
}

public class GetVolumesInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public string? Name { get; set; }
    public string? ShortName { get; set; }
    public string? Description { get; set; }
    public bool? Published { get; set; }
    /// <summary>
    /// Grade and term are each bounded by a Min/Max pair.
    /// </summary>
    public int? GradeNoMin { get; set; }
    public int? GradeNoMax { get; set; }
    public int? TermNoMin { get; set; }
    public int? TermNoMax { get; set; }
    public int? TextbookId { get; set; }
    public int? SubjectId { get; set; }
    public int? PublishingHouseId { get; set; }
}

public class VolumeExcelDownloadDto : GetVolumesInput
{
    /// <summary>
    /// Reuses every list filter and adds the token for the export.
    /// </summary>
    public string DownloadToken { get; set; } = null!;
}
