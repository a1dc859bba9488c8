/*
 * Repositories of dictionary types and data with the filtered list, count and delete queries that
 * the admin pages use (the same filter arguments for each, in this order).
 */
using Volo.Abp.Domain.Repositories;

namespace RenraTia.BasicConfiguration;

/// <summary>
/// Custom repository contracts for dictionary types and their data rows. List, count and delete-all
/// share their filters, so a service can fetch a page, count the total and bulk-delete over one
/// matching set. Only the list query adds sorting, maxResultCount and skipCount.
/// </summary>
public interface ISysDictTypeRepository : IRepository<SysDictType, int>
{
    /// <summary>
    /// With maxResultCount at int.MaxValue and skipCount at 0 by default, a call that passes no
    /// paging gets every matching type in one list.
    /// </summary>
    Task<List<SysDictType>> GetListAsync(string? filterText = null, int? parentIdMin = null, int? parentIdMax = null, string? dictName = null,
        string? dictType = null, string? status = null, string? type = null, string? remark = null, string? customSql = null,
        string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no sorting or paging, so the count covers the whole filtered set rather than one page.
    /// </summary>
    Task<long> GetCountAsync(string? filterText = null, int? parentIdMin = null, int? parentIdMax = null, string? dictName = null,
        string? dictType = null, string? status = null, string? type = null, string? remark = null, string? customSql = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Has no paging arguments, so it is not limited to one page of matches.
    /// </summary>
    Task DeleteAllAsync(string? filterText = null, int? parentIdMin = null, int? parentIdMax = null, string? dictName = null,
        string? dictType = null, string? status = null, string? type = null, string? remark = null, string? customSql = null,
        CancellationToken cancellationToken = default);
}

public interface ISysDictDataRepository : IRepository<SysDictData, int>
{
    /// <summary>
    /// Returns the data row paired with its dictionary type in one call.
    /// </summary>
    Task<SysDictDataWithNavigationProperties> GetWithNavigationPropertiesAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// A row's type can be matched either by the dictType string or by the numeric sysDictTypeId,
    /// and ParentId and dictSort are bounded by Min/Max pairs.
    /// </summary>
    Task<List<SysDictDataWithNavigationProperties>> GetListWithNavigationPropertiesAsync(string? filterText = null, int? parentIdMin = null,
        int? parentIdMax = null, int? dictSortMin = null, int? dictSortMax = null, string? dictLabel = null, string? dictValue = null,
        string? dictType = null, string? cssClass = null, string? listClass = null, string? isDefault = null, string? status = null,
        string? remark = null, string? langKey = null, int? sysDictTypeId = null, string? sorting = null, int maxResultCount = int.MaxValue,
        int skipCount = 0, CancellationToken cancellationToken = default);

    /// <summary>
    /// Same filters as the list query minus sorting and paging, so the total matches what paging
    /// walks through.
    /// </summary>
    Task<long> GetCountAsync(string? filterText = null, int? parentIdMin = null, int? parentIdMax = null, int? dictSortMin = null,
        int? dictSortMax = null, string? dictLabel = null, string? dictValue = null, string? dictType = null, string? cssClass = null,
        string? listClass = null, string? isDefault = null, string? status = null, string? remark = null, string? langKey = null,
        int? sysDictTypeId = null, CancellationToken cancellationToken = default);

    Task DeleteAllAsync(string? filterText = null, int? parentIdMin = null, int? parentIdMax = null, int? dictSortMin = null,
        int? dictSortMax = null, string? dictLabel = null, string? dictValue = null, string? dictType = null, string? cssClass = null,
        string? listClass = null, string? isDefault = null, string? status = null, string? remark = null, string? langKey = null,
        int? sysDictTypeId = null, CancellationToken cancellationToken = default);
}
