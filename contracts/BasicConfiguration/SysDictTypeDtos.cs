/*
 * DTOs and the app service interface of dictionary types.
 */
using RenraTia.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Volo.Abp.Domain.Entities;

namespace RenraTia.BasicConfiguration;

/// <summary>
/// Uses the same audit base and concurrency stamp as SysDictDataDto. The stamp read here is the one
/// to send back in SysDictTypeUpdateDto.
/// </summary>
public class SysDictTypeDto : FullAuditedEntityDto<int>, IHasConcurrencyStamp
{
    public int? ParentId { get; set; }
    public string? dictName { get; set; }
    public string? dictType { get; set; }
    public string? status { get; set; }
    public string? type { get; set; }
    public string? remark { get; set; }
    public string? customSql { get; set; }
    public string ConcurrencyStamp { get; set; } = null!;
    /// <summary>Number of dictionary data rows of this type (filled by the list).</summary>
    public int DataCount { get; set; }
}

/// <summary>
/// Export row shape: data fields only, without Id, audit fields, stamp or DataCount.
/// </summary>
public class SysDictTypeExcelDto
{
    public int? ParentId { get; set; }
    public string? dictName { get; set; }
    public string? dictType { get; set; }
    public string? status { get; set; }
    public string? type { get; set; }
    public string? remark { get; set; }
    public string? customSql { get; set; }
}

public class SysDictTypeCreateDto
{
    public int? ParentId { get; set; }
    public string? dictName { get; set; }
    public string? dictType { get; set; }
    public string? status { get; set; }
    public string? type { get; set; }
    public string? remark { get; set; }
    public string? customSql { get; set; }
}

/// <summary>
/// Carries every create field plus the stamp, so an update resends the whole type.
/// </summary>
public class SysDictTypeUpdateDto : SysDictTypeCreateDto, IHasConcurrencyStamp
{
    public string ConcurrencyStamp { get; set; } = null!;
}

/// <summary>
/// Paging and sorting fields come from PagedAndSortedResultRequestDto, and every filter is
/// nullable.
/// </summary>
public class GetSysDictTypesInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public int? ParentIdMin { get; set; }
    public int? ParentIdMax { get; set; }
    public string? dictName { get; set; }
    public string? dictType { get; set; }
    public string? status { get; set; }
    public string? type { get; set; }
    public string? remark { get; set; }
    public string? customSql { get; set; }
}

/// <summary>
/// Unlike SysDictDataExcelDownloadDto, this does not inherit the list input. It repeats the filter
/// fields by hand and has no SkipCount, MaxResultCount or Sorting, so a filter added to
/// GetSysDictTypesInput must also be added here to reach the export.
/// </summary>
public class SysDictTypeExcelDownloadDto
{
    public string DownloadToken { get; set; } = null!;
    public string? FilterText { get; set; }
    public int? ParentIdMin { get; set; }
    public int? ParentIdMax { get; set; }
    public string? dictName { get; set; }
    public string? dictType { get; set; }
    public string? status { get; set; }
    public string? type { get; set; }
    public string? remark { get; set; }
    public string? customSql { get; set; }
}

public interface ISysDictTypesAppService : IApplicationService
{
    /// <summary>
    /// Returns plain SysDictTypeDto rows, with no navigation wrapper of the kind the data service
    /// uses.
    /// </summary>
    Task<PagedResultDto<SysDictTypeDto>> GetListAsync(GetSysDictTypesInput input);
    Task<SysDictTypeDto> GetAsync(int id);
    Task DeleteAsync(int id);
    Task<SysDictTypeDto> CreateAsync(SysDictTypeCreateDto input);
    Task<SysDictTypeDto> UpdateAsync(int id, SysDictTypeUpdateDto input);
    Task<IRemoteStreamContent> GetListAsExcelFileAsync(SysDictTypeExcelDownloadDto input);
    Task DeleteByIdsAsync(List<int> sysdicttypeIds);
    /// <summary>
    /// Takes the list filter type rather than ids, like DeleteAllAsync of the data service.
    /// </summary>
    Task DeleteAllAsync(GetSysDictTypesInput input);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
}
