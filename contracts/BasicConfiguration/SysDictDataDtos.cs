/*
 * DTOs and the app service interfaces of dictionary data and of the enabled-item lookup.
 */
using RenraTia.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Volo.Abp.Domain.Entities;

namespace RenraTia.BasicConfiguration;

/// <summary>
/// Inherits the int Id and the creation, modification and soft-delete audit fields from ABP's
/// FullAuditedEntityDto. Through IHasConcurrencyStamp it carries the stamp that a client sends back
/// in SysDictDataUpdateDto.
/// </summary>
public class SysDictDataDto : FullAuditedEntityDto<int>, IHasConcurrencyStamp
{
    public int SysDictTypeId { get; set; }
    public int? ParentId { get; set; }
    public int dictSort { get; set; }
    public string? dictLabel { get; set; }
    public string? dictValue { get; set; }
    public string? dictType { get; set; }
    public string? cssClass { get; set; }
    public string? listClass { get; set; }
    public string? isDefault { get; set; }
    public string? status { get; set; }
    public string? remark { get; set; }
    public string? langKey { get; set; }
    /// <summary>
    /// The null! initializer declares the property non-nullable, but it still starts as null until
    /// binding or mapping sets it.
    /// </summary>
    public string ConcurrencyStamp { get; set; } = null!;
}

/// <summary>
/// Export row shape: the data fields only, without Id, the audit fields, SysDictTypeId or the
/// stamp.
/// </summary>
public class SysDictDataExcelDto
{
    public int? ParentId { get; set; }
    public int dictSort { get; set; }
    public string? dictLabel { get; set; }
    public string? dictValue { get; set; }
    public string? dictType { get; set; }
    public string? cssClass { get; set; }
    public string? listClass { get; set; }
    public string? isDefault { get; set; }
    public string? status { get; set; }
    public string? remark { get; set; }
    public string? langKey { get; set; }
}

/// <summary>
/// SysDictType is nullable, so a caller must handle an entry that comes back without its type,
/// while SysDictData is declared non-nullable.
/// </summary>
public class SysDictDataWithNavigationPropertiesDto
{
    public SysDictDataDto SysDictData { get; set; } = null!;
    public SysDictTypeDto? SysDictType { get; set; }
}

public class SysDictDataCreateDto
{
    public int SysDictTypeId { get; set; }
    public int? ParentId { get; set; }
    public int dictSort { get; set; }
    public string? dictLabel { get; set; }
    public string? dictValue { get; set; }
    public string? dictType { get; set; }
    public string? cssClass { get; set; }
    public string? listClass { get; set; }
    public string? isDefault { get; set; }
    public string? status { get; set; }
    public string? remark { get; set; }
    public string? langKey { get; set; }
}

/// <summary>
/// Reuses every create field, SysDictTypeId included, so an update resends the whole entry together
/// with the stamp from the last read.
/// </summary>
public class SysDictDataUpdateDto : SysDictDataCreateDto, IHasConcurrencyStamp
{
    public string ConcurrencyStamp { get; set; } = null!;
}

/// <summary>
/// PagedAndSortedResultRequestDto supplies SkipCount, MaxResultCount and Sorting. Every filter here
/// is nullable, so a caller sets only the ones it needs.
/// </summary>
public class GetSysDictDatasInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public int? ParentIdMin { get; set; }
    public int? ParentIdMax { get; set; }
    public int? dictSortMin { get; set; }
    public int? dictSortMax { get; set; }
    public string? dictLabel { get; set; }
    public string? dictValue { get; set; }
    public string? dictType { get; set; }
    public string? cssClass { get; set; }
    public string? listClass { get; set; }
    public string? isDefault { get; set; }
    public string? status { get; set; }
    public string? remark { get; set; }
    public string? langKey { get; set; }
    public int? SysDictTypeId { get; set; }
}

/// <summary>
/// Inherits every list filter plus the paging and sorting fields, and adds the token. The type
/// export, SysDictTypeExcelDownloadDto, instead repeats its filters without paging.
/// </summary>
public class SysDictDataExcelDownloadDto : GetSysDictDatasInput
{
    public string DownloadToken { get; set; } = null!;
}

/// <summary>
/// Reduced shape returned by the lookup service: only Id, label, value and sort order, with none of
/// the audit or styling fields.
/// </summary>
public class SysDictItemDto
{
    public int Id { get; set; }
    public string? Label { get; set; }
    public string? Value { get; set; }
    public int Sort { get; set; }
}

/// <summary>
/// Implements IApplicationService, the ABP marker for application services. GetListAsync pairs each
/// entry with its type, while GetAsync returns the entry alone.
/// </summary>
public interface ISysDictDatasAppService : IApplicationService
{
    Task<PagedResultDto<SysDictDataWithNavigationPropertiesDto>> GetListAsync(GetSysDictDatasInput input);
    Task<SysDictDataWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(int id);
    Task<SysDictDataDto> GetAsync(int id);
    Task<PagedResultDto<LookupDto<int>>> GetSysDictTypeLookupAsync(LookupRequestDto input);
    Task DeleteAsync(int id);
    Task<SysDictDataDto> CreateAsync(SysDictDataCreateDto input);
    Task<SysDictDataDto> UpdateAsync(int id, SysDictDataUpdateDto input);
    /// <summary>
    /// Takes the list filters plus DownloadToken and returns the file as ABP's IRemoteStreamContent
    /// rather than as a DTO.
    /// </summary>
    Task<IRemoteStreamContent> GetListAsExcelFileAsync(SysDictDataExcelDownloadDto input);
    Task DeleteByIdsAsync(List<int> sysdictdataIds);
    /// <summary>
    /// Takes the same filter type as GetListAsync rather than a list of ids, unlike
    /// DeleteByIdsAsync above.
    /// </summary>
    Task DeleteAllAsync(GetSysDictDatasInput input);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
}

public interface ISysDictDataLookupAppService : IApplicationService
{
    /// <summary>
    /// Returns one flat list for a single dictType string. The batch method below takes several
    /// dictType strings in one call and returns the lists keyed by string.
    /// </summary>
    Task<List<SysDictItemDto>> GetEnabledItemsAsync(string dictType);
    Task<Dictionary<string, List<SysDictItemDto>>> GetEnabledItemsBatchAsync(List<string> dictTypes);
}
