/*
 * Fills each item of the inherited paged dictionary-type list with a DataCount, taken from one
 * grouped count of dictionary data rows over the page's distinct type codes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.BasicConfiguration;

public class SysDictTypesAppService : SysDictTypesAppServiceBase, ISysDictTypesAppService
{
    public SysDictTypesAppService(ISysDictTypeRepository sysDictTypeRepository, SysDictTypeManager sysDictTypeManager, IDistributedCache<SysDictTypeDownloadTokenCacheItem, string> downloadTokenCache) : base(sysDictTypeRepository, sysDictTypeManager, downloadTokenCache) { }

    /// <summary>
    /// 附带字典数据量：批量统计当前页类型下的活跃字典数据条数，避免逐条查询。
    /// </summary>
    public override async Task<PagedResultDto<SysDictTypeDto>> GetListAsync(GetSysDictTypesInput input)
    {
        var result = await base.GetListAsync(input);
        // An empty page is returned as is.
        if (result.Items.Count == 0)
        {
            return result;
        }

        // Blank and duplicate codes are dropped; if none remain, the page is returned without
        // counts set.
        var types = result.Items
            .Select(x => x.dictType)
            .Where(x => !x.IsNullOrWhiteSpace())
            .Distinct()
            .ToList();

        if (types.Count == 0)
        {
            return result;
        }

        var dataRepository = LazyServiceProvider.LazyGetRequiredService<ISysDictDataRepository>();
        var queryable = await dataRepository.GetQueryableAsync();

        // Only matching rows are grouped, so types with no data get no entry; e.g. page types A
        // and B with three A rows give A=3.
        var counts = await AsyncExecuter.ToListAsync(
            queryable.Where(x => types.Contains(x.dictType))
                .GroupBy(x => x.dictType)
                .Select(g => new { DictType = g.Key, Total = g.Count() }));

        var countDictionary = counts.ToDictionary(x => x.DictType, x => x.Total);

        foreach (var item in result.Items)
        {
            // Null types and types missing from the counts get 0, so B above shows 0.
            item.DataCount = item.dictType != null && countDictionary.TryGetValue(item.dictType, out var count)
                ? count
                : 0;
        }

        return result;
    }
}
