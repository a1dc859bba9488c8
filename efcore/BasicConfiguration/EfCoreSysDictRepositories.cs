/*
 * EF Core repositories of dictionary types and data: filtering (FilterText across the text
 * columns, ranges, exact-ish text matches), dynamic sorting and paging, navigation joins.
 */
using System.Linq.Dynamic.Core;
using Microsoft.EntityFrameworkCore;
using RenraTia.BasicConfiguration;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace RenraTia.EntityFrameworkCore.BasicConfiguration;

/// <summary>
/// Dictionary types: list, count and delete all pass through ApplyFilter, so they select rows by
/// one rule for the same arguments.
/// </summary>
public class EfCoreSysDictTypeRepository : EfCoreRepository<RenraTiaDbContext, SysDictType, int>, ISysDictTypeRepository, Volo.Abp.DependencyInjection.ITransientDependency
{
    public EfCoreSysDictTypeRepository(IDbContextProvider<RenraTiaDbContext> dbContextProvider) : base(dbContextProvider) { }

    public virtual async Task<List<SysDictType>> GetListAsync(string? filterText = null, int? parentIdMin = null, int? parentIdMax = null,
        string? dictName = null, string? dictType = null, string? status = null, string? type = null, string? remark = null,
        string? customSql = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        // Filtering comes before ordering and paging, so the skip and take count only matching
        // rows.
        var query = ApplyFilter(await GetQueryableAsync(), filterText, parentIdMin, parentIdMax, dictName, dictType, status, type, remark, customSql);
        // sorting is a Dynamic LINQ clause such as "dictName desc"; blank sorting falls back to Id
        // so paging is stable, and an unknown property name fails when the clause is parsed.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(SysDictType.Id) : sorting);
        // PageBy skips skipCount rows and takes maxResultCount; with the defaults 0 and
        // int.MaxValue every matching row comes back.
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Same filter as the list, with no ordering or paging, so it gives the total behind a paged
    /// list.
    /// </summary>
    public virtual async Task<long> GetCountAsync(string? filterText = null, int? parentIdMin = null, int? parentIdMax = null,
        string? dictName = null, string? dictType = null, string? status = null, string? type = null, string? remark = null,
        string? customSql = null, CancellationToken cancellationToken = default)
        => await ApplyFilter(await GetQueryableAsync(), filterText, parentIdMin, parentIdMax, dictName, dictType, status, type, remark, customSql)
            .LongCountAsync(cancellationToken);

    /// <summary>
    /// Takes the same filters as GetCountAsync, so the count tells beforehand how many rows this
    /// removes.
    /// </summary>
    public virtual async Task DeleteAllAsync(string? filterText = null, int? parentIdMin = null, int? parentIdMax = null,
        string? dictName = null, string? dictType = null, string? status = null, string? type = null, string? remark = null,
        string? customSql = null, CancellationToken cancellationToken = default)
    {
        // Matching rows are loaded first and handed to DeleteManyAsync as entities, so the
        // repository's per-entity delete runs instead of one SQL delete; every matching row is
        // held in memory.
        var query = ApplyFilter(await GetQueryableAsync(), filterText, parentIdMin, parentIdMax, dictName, dictType, status, type, remark, customSql);
        await DeleteManyAsync(await query.ToListAsync(cancellationToken), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Each WhereIf adds its condition only when its argument is given; blank strings count as not
    /// given, so "  " adds no filter. Text arguments are substring matches (Contains), e.g.
    /// dictName "sex" keeps "user_sex" and "sex_type".
    /// </summary>
    protected virtual IQueryable<SysDictType> ApplyFilter(IQueryable<SysDictType> query, string? filterText, int? parentIdMin,
        int? parentIdMax, string? dictName, string? dictType, string? status, string? type, string? remark, string? customSql)
    {
        // filterText is ORed across six text columns including customSql; a row whose column is
        // null does not match through that column but can still match through another. The ! only
        // silences nullable warnings and does not change the query.
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.dictName!.Contains(filterText!) || e.dictType!.Contains(filterText!) ||
                                                                  e.status!.Contains(filterText!) || e.type!.Contains(filterText!) ||
                                                                  e.remark!.Contains(filterText!) || e.customSql!.Contains(filterText!))
            .WhereIf(parentIdMin.HasValue, e => e.ParentId >= parentIdMin)
            .WhereIf(parentIdMax.HasValue, e => e.ParentId <= parentIdMax)
            .WhereIf(!string.IsNullOrWhiteSpace(dictName), e => e.dictName!.Contains(dictName!))
            .WhereIf(!string.IsNullOrWhiteSpace(dictType), e => e.dictType!.Contains(dictType!))
            .WhereIf(!string.IsNullOrWhiteSpace(status), e => e.status!.Contains(status!))
            .WhereIf(!string.IsNullOrWhiteSpace(type), e => e.type!.Contains(type!))
            .WhereIf(!string.IsNullOrWhiteSpace(remark), e => e.remark!.Contains(remark!))
            .WhereIf(!string.IsNullOrWhiteSpace(customSql), e => e.customSql!.Contains(customSql!));
    }
}

/// <summary>
/// Dictionary data rows, always read through a left join with their dictionary type so results
/// carry the type row when one exists.
/// </summary>
public class EfCoreSysDictDataRepository : EfCoreRepository<RenraTiaDbContext, SysDictData, int>, ISysDictDataRepository, Volo.Abp.DependencyInjection.ITransientDependency
{
    public EfCoreSysDictDataRepository(IDbContextProvider<RenraTiaDbContext> dbContextProvider) : base(dbContextProvider) { }

    /// <summary>
    /// Looks the row up through the joined query and throws EntityNotFoundException instead of
    /// returning null, so callers get the data row and its type in one call or an error.
    /// </summary>
    public virtual async Task<SysDictDataWithNavigationProperties> GetWithNavigationPropertiesAsync(int id, CancellationToken cancellationToken = default)
        => await (await GetQueryForNavigationPropertiesAsync()).FirstOrDefaultAsync(e => e.SysDictData.Id == id, cancellationToken)
           ?? throw new Volo.Abp.Domain.Entities.EntityNotFoundException(typeof(SysDictData), id);

    public virtual async Task<List<SysDictDataWithNavigationProperties>> GetListWithNavigationPropertiesAsync(string? filterText = null,
        int? parentIdMin = null, int? parentIdMax = null, int? dictSortMin = null, int? dictSortMax = null, string? dictLabel = null,
        string? dictValue = null, string? dictType = null, string? cssClass = null, string? listClass = null, string? isDefault = null,
        string? status = null, string? remark = null, string? langKey = null, int? sysDictTypeId = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryForNavigationPropertiesAsync(), filterText, parentIdMin, parentIdMax, dictSortMin, dictSortMax,
            dictLabel, dictValue, dictType, cssClass, listClass, isDefault, status, remark, langKey, sysDictTypeId);
        // The query yields wrapper rows, so caller sorting is prefixed with "SysDictData.":
        // "dictLabel desc" becomes "SysDictData.dictLabel desc", and columns of the joined type
        // cannot be sorted on. The default orders by dictSort, then Id to break ties.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? "SysDictData.dictSort, SysDictData.Id" : "SysDictData." + sorting);
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Counts the joined rows; the join is on the type's key Id, so each data row appears at most
    /// once and the count equals the number of matching data rows.
    /// </summary>
    public virtual async Task<long> GetCountAsync(string? filterText = null, int? parentIdMin = null, int? parentIdMax = null,
        int? dictSortMin = null, int? dictSortMax = null, string? dictLabel = null, string? dictValue = null, string? dictType = null,
        string? cssClass = null, string? listClass = null, string? isDefault = null, string? status = null, string? remark = null,
        string? langKey = null, int? sysDictTypeId = null, CancellationToken cancellationToken = default)
        => await ApplyFilter(await GetQueryForNavigationPropertiesAsync(), filterText, parentIdMin, parentIdMax, dictSortMin, dictSortMax,
            dictLabel, dictValue, dictType, cssClass, listClass, isDefault, status, remark, langKey, sysDictTypeId).LongCountAsync(cancellationToken);

    public virtual async Task DeleteAllAsync(string? filterText = null, int? parentIdMin = null, int? parentIdMax = null,
        int? dictSortMin = null, int? dictSortMax = null, string? dictLabel = null, string? dictValue = null, string? dictType = null,
        string? cssClass = null, string? listClass = null, string? isDefault = null, string? status = null, string? remark = null,
        string? langKey = null, int? sysDictTypeId = null, CancellationToken cancellationToken = default)
    {
        var rows = await ApplyFilter(await GetQueryForNavigationPropertiesAsync(), filterText, parentIdMin, parentIdMax, dictSortMin, dictSortMax,
            dictLabel, dictValue, dictType, cssClass, listClass, isDefault, status, remark, langKey, sysDictTypeId).ToListAsync(cancellationToken);
        // Only the data rows are deleted; the joined dictionary types are left as they are.
        await DeleteManyAsync(rows.Select(r => r.SysDictData), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// join ... into with DefaultIfEmpty makes a left join: a data row whose SysDictTypeId matches
    /// no type still comes back, with SysDictType null.
    /// </summary>
    protected virtual async Task<IQueryable<SysDictDataWithNavigationProperties>> GetQueryForNavigationPropertiesAsync()
    {
        var dbContext = await GetDbContextAsync();
        return from data in dbContext.Set<SysDictData>()
               join type in dbContext.Set<SysDictType>() on data.SysDictTypeId equals type.Id into types
               from type in types.DefaultIfEmpty()
               select new SysDictDataWithNavigationProperties { SysDictData = data, SysDictType = type };
    }

    /// <summary>
    /// All conditions test SysDictData columns only, none on the joined type; sysDictTypeId is an
    /// exact match while the text arguments are substring matches.
    /// </summary>
    protected virtual IQueryable<SysDictDataWithNavigationProperties> ApplyFilter(IQueryable<SysDictDataWithNavigationProperties> query,
        string? filterText, int? parentIdMin, int? parentIdMax, int? dictSortMin, int? dictSortMax, string? dictLabel, string? dictValue,
        string? dictType, string? cssClass, string? listClass, string? isDefault, string? status, string? remark, string? langKey, int? sysDictTypeId)
    {
        // filterText searches just dictLabel, dictValue, dictType and remark; cssClass, listClass,
        // isDefault, status and langKey are reached only through their own arguments.
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.SysDictData.dictLabel!.Contains(filterText!) ||
                                                                  e.SysDictData.dictValue!.Contains(filterText!) ||
                                                                  e.SysDictData.dictType!.Contains(filterText!) ||
                                                                  e.SysDictData.remark!.Contains(filterText!))
            .WhereIf(parentIdMin.HasValue, e => e.SysDictData.ParentId >= parentIdMin)
            .WhereIf(parentIdMax.HasValue, e => e.SysDictData.ParentId <= parentIdMax)
            .WhereIf(dictSortMin.HasValue, e => e.SysDictData.dictSort >= dictSortMin)
            .WhereIf(dictSortMax.HasValue, e => e.SysDictData.dictSort <= dictSortMax)
            .WhereIf(!string.IsNullOrWhiteSpace(dictLabel), e => e.SysDictData.dictLabel!.Contains(dictLabel!))
            .WhereIf(!string.IsNullOrWhiteSpace(dictValue), e => e.SysDictData.dictValue!.Contains(dictValue!))
            .WhereIf(!string.IsNullOrWhiteSpace(dictType), e => e.SysDictData.dictType!.Contains(dictType!))
            .WhereIf(!string.IsNullOrWhiteSpace(cssClass), e => e.SysDictData.cssClass!.Contains(cssClass!))
            .WhereIf(!string.IsNullOrWhiteSpace(listClass), e => e.SysDictData.listClass!.Contains(listClass!))
            .WhereIf(!string.IsNullOrWhiteSpace(isDefault), e => e.SysDictData.isDefault!.Contains(isDefault!))
            .WhereIf(!string.IsNullOrWhiteSpace(status), e => e.SysDictData.status!.Contains(status!))
            .WhereIf(!string.IsNullOrWhiteSpace(remark), e => e.SysDictData.remark!.Contains(remark!))
            .WhereIf(!string.IsNullOrWhiteSpace(langKey), e => e.SysDictData.langKey!.Contains(langKey!))
            .WhereIf(sysDictTypeId.HasValue, e => e.SysDictData.SysDictTypeId == sysDictTypeId);
    }
}
