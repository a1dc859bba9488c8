/*
 * DTOs and the app service interface of textbooks; the list rows carry volume and unit counts and
 * the volume whose cover stands in when the textbook has none.
 */
using RenraTia.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Volo.Abp.Domain.Entities;

namespace RenraTia.TextbookInfo;

/// <summary>
/// Textbook contracts in the usual ABP CRUD shape. TextbookDto is the stored record and
/// TextbookCreateDto is the input for a new one. TextbookUpdateDto adds the concurrency stamp the
/// caller last read, so an edit based on stale data can be refused. GetTextbooksInput carries
/// paging, sorting and optional filters, with Min/Max pairs for stage and standard year.
/// TextbookExcelDownloadDto adds a download token to those same filters, and the token is of the
/// kind GetDownloadTokenAsync hands out.
/// </summary>
public class TextbookDto : FullAuditedEntityDto<int>, IHasConcurrencyStamp
{
    public int SubjectId { get; set; }
    public int PublishingHouseId { get; set; }
    public string? Name { get; set; }
    public string? ShortName { get; set; }
    public int Sort { get; set; }
    public bool Published { get; set; }
    public int StageId { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Nullable here, while VolumeDto and UnitDto use a non-null Guid, so a textbook can exist with
    /// no cover of its own.
    /// </summary>
    public Guid? CoverId { get; set; }
    public int ActualId { get; set; }
    public int StandardYear { get; set; }
    /// <summary>
    /// Must be sent back unchanged in TextbookUpdateDto for the update to be checked against the
    /// stored stamp.
    /// </summary>
    public string ConcurrencyStamp { get; set; } = null!;
}

/// <summary>
/// A flat row with no subject or publishing-house ids and no audit fields.
/// </summary>
public class TextbookExcelDto
{
    public string? Name { get; set; }
    public string? ShortName { get; set; }
    public string? Description { get; set; }
    public int Sort { get; set; }
    public Guid? CoverId { get; set; }
    public bool Published { get; set; }
    public int ActualId { get; set; }
    public int StageId { get; set; }
    public int StandardYear { get; set; }
}

public class TextbookWithNavigationPropertiesDto
{
    public TextbookDto Textbook { get; set; } = null!;
    public SubjectDto? Subject { get; set; }
    public PublishingHouseDto? PublishingHouse { get; set; }
    /// <summary>
    /// The two counts and CoverVolumeId are not members of TextbookDto; they exist only on this
    /// list row.
    /// </summary>
    public int VolumeCount { get; set; }
    public int UnitCount { get; set; }
    public int? CoverVolumeId { get; set; }
}

public class TextbookCreateDto
{
    public int SubjectId { get; set; }
    public int PublishingHouseId { get; set; }
    public string? Name { get; set; }
    public string? ShortName { get; set; }
    public int Sort { get; set; }
    public bool Published { get; set; }
    public int StageId { get; set; }
    public string? Description { get; set; }
    public Guid? CoverId { get; set; }
    public int ActualId { get; set; }
    public int StandardYear { get; set; }
}

public class TextbookUpdateDto : TextbookCreateDto, IHasConcurrencyStamp
{
    public string ConcurrencyStamp { get; set; } = null!;
}

/// <summary>
/// Every filter is nullable, so a caller can leave any of them unset.
/// </summary>
public class GetTextbooksInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public string? Name { get; set; }
    public string? ShortName { get; set; }
    public string? Description { get; set; }
    public bool? Published { get; set; }
    /// <summary>
    /// Stage and standard year are each bounded by a Min/Max pair rather than by a single value.
    /// </summary>
    public int? StageIdMin { get; set; }
    public int? StageIdMax { get; set; }
    public int? StandardYearMin { get; set; }
    public int? StandardYearMax { get; set; }
    public int? SubjectId { get; set; }
    public int? PublishingHouseId { get; set; }
}

public class TextbookExcelDownloadDto : GetTextbooksInput
{
    /// <summary>
    /// Adds only the token; the filters are inherited, so an export is narrowed the same way a list
    /// is.
    /// </summary>
    public string DownloadToken { get; set; } = null!;
}

public interface ITextbooksAppService : IApplicationService
{
    Task<PagedResultDto<TextbookWithNavigationPropertiesDto>> GetListAsync(GetTextbooksInput input);
    Task<TextbookWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(int id);
    Task<TextbookDto> GetAsync(int id);
    Task<PagedResultDto<LookupDto<int>>> GetSubjectLookupAsync(LookupRequestDto input);
    Task<PagedResultDto<LookupDto<int>>> GetPublishingHouseLookupAsync(LookupRequestDto input);
    Task DeleteAsync(int id);
    Task<TextbookDto> CreateAsync(TextbookCreateDto input);
    Task<TextbookDto> UpdateAsync(int id, TextbookUpdateDto input);
    Task<IRemoteStreamContent> GetListAsExcelFileAsync(TextbookExcelDownloadDto input);
    Task DeleteByIdsAsync(List<int> textbookIds);
    /// <summary>
    /// Takes the same filter object as GetListAsync rather than a list of ids, unlike
    /// DeleteByIdsAsync.
    /// </summary>
    Task DeleteAllAsync(GetTextbooksInput input);
    Task<IRemoteStreamContent> GetFileAsync(GetFileInput input);
    Task<AppFileDescriptorDto> UploadFileAsync(IRemoteStreamContent input);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    /// <summary>
    /// Returns a non-nullable stream here, whereas the unit version declares a nullable one.
    /// </summary>
    Task<IRemoteStreamContent> GetCoverImageAsync(int id);
}
