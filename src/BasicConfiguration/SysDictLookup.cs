/*
 * Turns dictionary types and their data rows into sorted item lists, and maps stage input to stage
 * codes and labels. A single code goes through GetEnabledItemsAsync, which reads the shared cache
 * under CacheName keyed by the trimmed code and runs LoadEnabledItemsAsync's two queries only when
 * the cache calls for it. The batch method reads the repositories directly, with one query for
 * types and one for data. The stage helpers all read the sys_stage list through the cached path,
 * so a dictionary edit can take up to the TTL to reach them.
 */
using RenraTia.Platform.Caching;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.BasicConfiguration;

/// <summary>
/// 字典查询服务：把 sys_dict_type + sys_dict_data 转成「启用状态、按排序值升序」的
/// <see cref="SysDictItemDto"/> 列表，供字典化字段以及页面下拉框共用。
/// </summary>
public class SysDictLookup : ITransientDependency
{
    /// <summary>阶段字典类型代码。</summary>
    public const string StageDictType = "sys_stage";

    /// <summary>
    /// Types and data rows are read separately; a data row points to its type through
    /// SysDictTypeId, and both queries keep only rows whose status is "0".
    /// </summary>
    private readonly IRepository<SysDictType, int> _typeRepository;
    private readonly IRepository<SysDictData, int> _dataRepository;
    private readonly IRenraTiaCache _cache;

    // 字典只读、很少变动，但本服务被多处反复调用，每次都落库查询代价较高。
    // 走缓存，5 分钟 TTL，字典配置变更后最迟 5 分钟生效。
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

    public SysDictLookup(
        IRepository<SysDictType, int> typeRepository,
        IRepository<SysDictData, int> dataRepository,
        IRenraTiaCache cache)
    {
        _typeRepository = typeRepository;
        _dataRepository = dataRepository;
        _cache = cache;
    }

    /// <summary>
    /// A null or blank code returns an empty list without touching the cache or the database, and
    /// the trimmed code is the cache key, so " sys_stage " and "sys_stage" share one entry.
    /// </summary>
    public async Task<List<SysDictItemDto>> GetEnabledItemsAsync(string dictType)
    {
        var normalized = (dictType ?? string.Empty).Trim();
        if (normalized.Length == 0) return [];

        return await _cache.GetOrAddAsync(
            CacheName, normalized,
            () => LoadEnabledItemsAsync(normalized),
            CacheTtl);
    }

    private async Task<List<SysDictItemDto>> LoadEnabledItemsAsync(string normalized)
    {
        // 取「启用 + 同编码取最小 Id」。
        var types = await _typeRepository.GetListAsync(
            x => x.dictType == normalized && x.status == "0");
        var type = types.OrderBy(x => x.Id).FirstOrDefault();
        // No enabled type with this code yields an empty list rather than an exception.
        if (type is null) return [];

        var items = await _dataRepository.GetListAsync(
            x => x.SysDictTypeId == type.Id && x.status == "0");
        // Items are ordered by dictSort with Id breaking ties, e.g. rows (Id 9, sort 1), (Id 4,
        // sort 2), (Id 2, sort 1) come out as 2, 9, 4.
        var result = items
            .OrderBy(x => x.dictSort)
            .ThenBy(x => x.Id)
            .Select(x => new SysDictItemDto
            {
                Id = x.Id,
                Label = x.dictLabel,
                Value = x.dictValue,
                Sort = x.dictSort
            })
            .ToList();

        return result;
    }

    /// <summary>
    /// 批量解析多个字典类型为字典项。
    /// 两次查询（取全部启用字典类型一次 + 取全部启用数据项一次、按类型在内存分组）
    /// 取代「逐 dictType 各查一对类型/数据」的循环。同编码取最小 Id 为准；未命中给空列表。
    /// </summary>
    public async Task<Dictionary<string, List<SysDictItemDto>>> GetEnabledItemsBatchAsync(
        IEnumerable<string> dictTypes)
    {
        // Nulls become empty strings, codes are trimmed, blanks dropped and duplicates removed by
        // exact case, e.g. ["a", " a ", "", null, "A"] gives ["a", "A"].
        var wanted = (dictTypes ?? Enumerable.Empty<string>())
            .Select(x => (x ?? string.Empty).Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var result = new Dictionary<string, List<SysDictItemDto>>(StringComparer.Ordinal);
        // Every requested code is seeded with an empty list, so callers can index the result by
        // any code they passed even when nothing matches.
        foreach (var key in wanted) result[key] = [];
        if (wanted.Count == 0) return result;

        var types = await _typeRepository.GetListAsync(
            x => wanted.Contains(x.dictType) && x.status == "0");
        // Keeps the smallest Id per code, the same rule LoadEnabledItemsAsync applies to a single
        // code.
        var typeIdByDictType = types
            .GroupBy(x => x.dictType, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderBy(x => x.Id).First().Id, StringComparer.Ordinal);
        if (typeIdByDictType.Count == 0) return result;

        var typeIds = typeIdByDictType.Values.Distinct().ToList();
        var dataItems = await _dataRepository.GetListAsync(
            x => typeIds.Contains(x.SysDictTypeId) && x.status == "0");
        // Data rows are grouped by type Id and sorted by dictSort then Id, matching the
        // single-code ordering.
        var itemsByTypeId = dataItems
            .GroupBy(x => x.SysDictTypeId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(x => x.dictSort).ThenBy(x => x.Id)
                    .Select(x => new SysDictItemDto
                    {
                        Id = x.Id,
                        Label = x.dictLabel,
                        Value = x.dictValue,
                        Sort = x.dictSort
                    }).ToList());

        foreach (var (dictType, typeId) in typeIdByDictType)
        {
            // A type with no enabled data keeps its seeded empty list.
            if (itemsByTypeId.TryGetValue(typeId, out var items)) result[dictType] = items;
        }
        return result;
    }

    public const string CacheName = "SysDict";

    public Task<List<SysDictItemDto>> GetStageItemsAsync()
        => GetEnabledItemsAsync(StageDictType);

    /// <summary>把输入值（按 dictValue / dictLabel 任一匹配）归一化为字典 dictValue；空输入返回空串，无效返回 null</summary>
    public async Task<string?> ResolveStageAsync(string? input)
    {
        // Null, empty or whitespace input returns an empty string, which callers can tell apart
        // from the null returned when a non-blank value matches nothing.
        var normalized = input?.Trim();
        if (string.IsNullOrWhiteSpace(normalized)) return string.Empty;

        var items = await GetStageItemsAsync();
        // Value matches ignore case while Label must match exactly; the first hit in sort order
        // wins, e.g. " p1 " hits an item whose Value is "P1" and returns "P1".
        var hit = items.FirstOrDefault(x =>
            string.Equals(x.Value, normalized, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.Label, normalized, StringComparison.Ordinal));
        return hit?.Value;
    }

    public async Task<Dictionary<string, string>> GetStageLabelMapAsync()
    {
        var items = await GetStageItemsAsync();
        // Keys compare ignoring case, so two items whose values differ only in case make
        // ToDictionary throw.
        return items.ToDictionary(
            x => x.Value,
            x => x.Label,
            StringComparer.OrdinalIgnoreCase);
    }

}
