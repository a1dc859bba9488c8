/*
 * DTOs and the app service interface of the units of a volume, with batch creation of numbered
 * units.
 */
using RenraTia.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Volo.Abp.Domain.Entities;

namespace RenraTia.TextbookInfo;

/// <summary>
/// Unit contracts follow the textbook ones, one level down the tree. Each unit stores its volume,
/// textbook and subject ids side by side. The create and update inputs carry all three separately,
/// so lists can filter by any of them. UnitUpdateDto adds the concurrency stamp last read.
/// CreateBatchAsync offers a second way in: it adds several numbered units to a single volume from
/// one CreateUnitsBatchInput and returns an int.
/// </summary>
public class UnitDto : FullAuditedEntityDto<int>, IHasConcurrencyStamp
{
    public int VolumeId { get; set; }
    public int TextbookId { get; set; }
    public int SubjectId { get; set; }
    public string? Name { get; set; }
    public string? ShortName { get; set; }
    public int Sort { get; set; }
    /// <summary>
    /// A non-nullable Guid, so a cover left unset arrives as Guid.Empty rather than null.
    /// </summary>
    public Guid CoverId { get; set; }
    public bool Published { get; set; }
    public int ActualId { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string ConcurrencyStamp { get; set; } = null!;
}

public class UnitWithNavigationPropertiesDto
{
    public UnitDto Unit { get; set; } = null!;
    public VolumeDto? Volume { get; set; }
    public TextbookDto? Textbook { get; set; }
    public SubjectDto? Subject { get; set; }
}

public class UnitCreateDto
{
    public int VolumeId { get; set; }
    public int TextbookId { get; set; }
    public int SubjectId { get; set; }
    public string? Name { get; set; }
    public string? ShortName { get; set; }
    public int Sort { get; set; }
    public Guid CoverId { get; set; }
    public bool Published { get; set; }
    public int ActualId { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
}

public class UnitUpdateDto : UnitCreateDto, IHasConcurrencyStamp
{
    public string ConcurrencyStamp { get; set; } = null!;
}

/// <summary>
/// Carries only the volume id, unlike UnitCreateDto, which also takes textbook and subject ids.
/// </summary>
public class CreateUnitsBatchInput
{
    public int VolumeId { get; set; }
    /// <summary>How many units to add (0 means 10, at most 100).</summary>
    public int Count { get; set; }
    /// <summary>Name with {0} for the unit number; "Unit {0}" when empty.</summary>
    public string? NamePattern { get; set; }
    /// <summary>
    /// A single flag, so every unit made by one batch gets the same published state.
    /// </summary>
    public bool Published { get; set; }
}

public class GetUnitsInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public string? Name { get; set; }
    public string? ShortName { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public bool? Published { get; set; }
    public int? VolumeId { get; set; }
    public int? TextbookId { get; set; }
    public int? SubjectId { get; set; }
    /// <summary>
    /// Filters on a publishing house, a field that UnitDto itself does not carry.
    /// </summary>
    public int? PublishingHouseId { get; set; }
}

public class UnitExcelDownloadDto : GetUnitsInput
{
    /// <summary>
    /// The export uses the same filters as GetUnitsInput plus this token.
    /// </summary>
    public string DownloadToken { get; set; } = null!;
}

public interface IUnitsAppService : IApplicationService
{
    Task<PagedResultDto<UnitWithNavigationPropertiesDto>> GetListAsync(GetUnitsInput input);
    Task<UnitWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(int id);
    Task<UnitDto> GetAsync(int id);
    Task<PagedResultDto<LookupDto<int>>> GetVolumeLookupAsync(LookupRequestDto input);
    Task<PagedResultDto<LookupDto<int>>> GetTextbookLookupAsync(LookupRequestDto input);
    Task<PagedResultDto<LookupDto<int>>> GetSubjectLookupAsync(LookupRequestDto input);
    Task DeleteAsync(int id);
    Task<UnitDto> CreateAsync(UnitCreateDto input);
    Task<UnitDto> UpdateAsync(int id, UnitUpdateDto input);
    /// <summary>
    /// Takes one batch input for many units, where CreateAsync takes one unit and returns its DTO.
    /// </summary>
    Task<int> CreateBatchAsync(CreateUnitsBatchInput input);
    Task<IRemoteStreamContent> GetListAsExcelFileAsync(UnitExcelDownloadDto input);
    Task DeleteByIdsAsync(List<int> unitIds);
    Task DeleteAllAsync(GetUnitsInput input);
    Task<IRemoteStreamContent> GetFileAsync(GetFileInput input);
    Task<AppFileDescriptorDto> UploadFileAsync(IRemoteStreamContent input);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    /// <summary>
    /// Declared nullable, so callers must handle a null result, unlike the textbook method of the
    /// same name.
    /// </summary>
    Task<IRemoteStreamContent?> GetCoverImageAsync(int id);
}
