/*
 * DTOs and the app service interface of subjects.
 */
using RenraTia.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Volo.Abp.Domain.Entities;

namespace RenraTia.TextbookInfo;

/// <summary>
/// Returned by the list, get, create and update methods. The ConcurrencyStamp read here goes back
/// in SubjectUpdateDto, so an update can be checked against the stored stamp under ABP's
/// IHasConcurrencyStamp.
/// </summary>
public class SubjectDto : FullAuditedEntityDto<int>, IHasConcurrencyStamp
{
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string ConcurrencyStamp { get; set; } = null!;
}

/// <summary>
/// Row shape of the Excel export: Title and Description only.
/// </summary>
public class SubjectExcelDto
{
    public string? Title { get; set; }
    public string? Description { get; set; }
}

public class SubjectCreateDto
{
    public string? Title { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Update adds only ConcurrencyStamp to the create fields.
/// </summary>
public class SubjectUpdateDto : SubjectCreateDto, IHasConcurrencyStamp
{
    public string ConcurrencyStamp { get; set; } = null!;
}

/// <summary>
/// Paging and sorting come from PagedAndSortedResultRequestDto. FilterText and Title are nullable
/// and can be left unset.
/// </summary>
public class GetSubjectsInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public string? Title { get; set; }
}

/// <summary>
/// Export input: the list filters plus the token from GetDownloadTokenAsync, which is the first
/// step of the two-step export.
/// </summary>
public class SubjectExcelDownloadDto : GetSubjectsInput
{
    public string DownloadToken { get; set; } = null!;
}

/// <summary>
/// Same shape as the publishing house service, but with no lookup method. DeleteAllAsync takes the
/// list filter rather than ids.
/// </summary>
public interface ISubjectsAppService : IApplicationService
{
    Task<PagedResultDto<SubjectDto>> GetListAsync(GetSubjectsInput input);
    Task<SubjectDto> GetAsync(int id);
    Task DeleteAsync(int id);
    Task<SubjectDto> CreateAsync(SubjectCreateDto input);
    Task<SubjectDto> UpdateAsync(int id, SubjectUpdateDto input);
    Task<IRemoteStreamContent> GetListAsExcelFileAsync(SubjectExcelDownloadDto input);
    Task DeleteByIdsAsync(List<int> subjectIds);
    Task DeleteAllAsync(GetSubjectsInput input);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
}
