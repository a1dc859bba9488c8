/*
 * DTOs and the app service interface of publishing houses.
 */
using RenraTia.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Volo.Abp.Domain.Entities;

namespace RenraTia.TextbookInfo;

/// <summary>
/// Returned by the list, get, create and update methods. The ConcurrencyStamp read here goes back
/// in PublishingHouseUpdateDto, so an update can be checked against the stored stamp under ABP's
/// IHasConcurrencyStamp.
/// </summary>
public class PublishingHouseDto : FullAuditedEntityDto<int>, IHasConcurrencyStamp
{
    public string? Name { get; set; }
    public int Sort { get; set; }
    public string? Description { get; set; }
    public string ConcurrencyStamp { get; set; } = null!;
}

/// <summary>
/// Row shape of the Excel export: Name, Sort and Description only, with no id, stamp or audit
/// fields.
/// </summary>
public class PublishingHouseExcelDto
{
    public string? Name { get; set; }
    public int Sort { get; set; }
    public string? Description { get; set; }
}

public class PublishingHouseCreateDto
{
    public string? Name { get; set; }
    public int Sort { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Update adds only ConcurrencyStamp to the create fields.
/// </summary>
public class PublishingHouseUpdateDto : PublishingHouseCreateDto, IHasConcurrencyStamp
{
    public string ConcurrencyStamp { get; set; } = null!;
}

/// <summary>
/// Sorting, SkipCount and MaxResultCount come from PagedAndSortedResultRequestDto. Each filter,
/// including SortMin and SortMax, is nullable and can be left unset.
/// </summary>
public class GetPublishingHousesInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int? SortMin { get; set; }
    public int? SortMax { get; set; }
}

/// <summary>
/// Export input: the same filters as the list, plus the token from GetDownloadTokenAsync, which is
/// the first step of the two-step Excel export.
/// </summary>
public class PublishingHouseExcelDownloadDto : GetPublishingHousesInput
{
    public string DownloadToken { get; set; } = null!;
}

/// <summary>
/// Ids are ints. DeleteByIdsAsync takes an explicit list, while DeleteAllAsync takes the list
/// filter instead. The lookup is paged through LookupRequestDto.
/// </summary>
public interface IPublishingHousesAppService : IApplicationService
{
    Task<PagedResultDto<PublishingHouseDto>> GetListAsync(GetPublishingHousesInput input);
    Task<PublishingHouseDto> GetAsync(int id);
    Task DeleteAsync(int id);
    Task<PublishingHouseDto> CreateAsync(PublishingHouseCreateDto input);
    Task<PublishingHouseDto> UpdateAsync(int id, PublishingHouseUpdateDto input);
    Task<IRemoteStreamContent> GetListAsExcelFileAsync(PublishingHouseExcelDownloadDto input);
    Task DeleteByIdsAsync(List<int> publishinghouseIds);
    Task DeleteAllAsync(GetPublishingHousesInput input);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    Task<PagedResultDto<LookupDto<int>>> GetPublishingHouseLookupAsync(LookupRequestDto input);
}
