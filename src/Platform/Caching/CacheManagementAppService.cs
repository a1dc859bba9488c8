/*
 * Lets staff list the cache entries held in the key registry and remove entries at three scopes:
 * one key, one named group, or everything. Listing reads only the registry and the runtime type of
 * the distributed cache. Every removal goes through IRenraTiaCache, so listing and clearing use
 * separate dependencies. The class-level policy guards all members, and each clear method also
 * demands the Caches.Manage policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Permissions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp;

namespace RenraTia.Platform.Caching;

/// <summary>
/// 缓存管理应用服务的实现。
/// </summary>
/// <remarks>
/// 查看缓存键清单随菜单权限；清除需额外具备 RenraTia.Caches.Manage 权限。
/// 提供键级 / 分组级 / 全清三种清除方式。
/// </remarks>
[Authorize(RenraTiaPermissions.Caches.Default)]
public class CacheManagementAppService : RenraTiaAppService, ICacheManagementAppService
{
    private readonly ICacheKeyRegistry _registry;
    private readonly IRenraTiaCache _renraTiaCache;
    private readonly IDistributedCache _distributedCache;

    public CacheManagementAppService(
        ICacheKeyRegistry registry,
        IRenraTiaCache renraTiaCache,
        IDistributedCache distributedCache)
    {
        _registry = registry;
        _renraTiaCache = renraTiaCache;
        _distributedCache = distributedCache;
    }

    /// <summary>
    /// Totals and groups always come from the full registry list; only Entries is narrowed by
    /// cacheName. Example: 3 entries in group A and 2 in group B, with cacheName "A", give
    /// TotalEntries 5, two groups and 3 entries. A blank cacheName shows every entry, and a name
    /// with no match gives an empty Entries list rather than an error.
    /// </summary>
    public virtual Task<CacheOverviewDto> GetAsync(string? cacheName = null)
    {
        var all = _registry.GetEntries();
        var entries = cacheName.IsNullOrWhiteSpace()
            ? all
            : all.Where(x => x.CacheName == cacheName).ToList();

        // 以类型名表明当前生效的缓存提供者
        var overview = new CacheOverviewDto
        {
            Provider = _distributedCache.GetType().Name,
            TotalEntries = all.Count,
            Groups = all.GroupBy(x => x.CacheName)
                .Select(g => new CacheGroupDto { CacheName = g.Key, KeyCount = g.Count() })
                .OrderBy(x => x.CacheName)
                .ToList(),
            Entries = entries.Select(x => new CacheEntryDto
            {
                CacheName = x.CacheName,
                Key = x.Key,
                CreatedAt = x.CreatedAt,
                LastAccessAt = x.LastAccessAt,
                HasExpiration = x.ExpiresIn.HasValue,
                ExpiresInSeconds = x.ExpiresIn?.TotalSeconds
            }).ToList()
        };

        // Nothing here is awaited, so the built overview is returned as an already completed task.
        return Task.FromResult(overview);
    }

    [Authorize(RenraTiaPermissions.Caches.Manage)]
    public virtual async Task ClearKeyAsync(string cacheName, string key)
    {
        // Check throws on a null or blank argument, so no cache call is made with an empty group
        // name or key.
        Check.NotNullOrWhiteSpace(cacheName, nameof(cacheName));
        Check.NotNullOrWhiteSpace(key, nameof(key));

        await _renraTiaCache.RemoveAsync(cacheName, key);
    }

    [Authorize(RenraTiaPermissions.Caches.Manage)]
    public virtual async Task ClearCacheAsync(string cacheName)
    {
        Check.NotNullOrWhiteSpace(cacheName, nameof(cacheName));

        // Removes a whole group by name, a wider scope than the single-key removal above.
        await _renraTiaCache.ClearAsync(cacheName);
    }

    [Authorize(RenraTiaPermissions.Caches.Manage)]
    public virtual async Task ClearAllAsync()
    {
        // Takes no arguments and clears every group through one call.
        await _renraTiaCache.ClearAllAsync();
    }
}
