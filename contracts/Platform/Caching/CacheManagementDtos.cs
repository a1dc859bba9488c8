/*
 * DTOs and the app service interface of the cache management page.
 */
using Volo.Abp.Application.Services;

namespace RenraTia.Platform.Caching;

/// <summary>
/// Provider is a non-null name. Groups holds one key count per cache name, Entries holds individual
/// keys, and both start as empty lists.
/// </summary>
public class CacheOverviewDto
{
    public string Provider { get; set; } = null!;
    public int TotalEntries { get; set; }
    public List<CacheGroupDto> Groups { get; set; } = [];
    public List<CacheEntryDto> Entries { get; set; } = [];
}

public class CacheGroupDto
{
    public string CacheName { get; set; } = null!;
    public int KeyCount { get; set; }
}

public class CacheEntryDto
{
    public string CacheName { get; set; } = null!;
    public string Key { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime LastAccessAt { get; set; }
    public bool HasExpiration { get; set; }
    /// <summary>
    /// This value is nullable and sits alongside the HasExpiration flag.
    /// </summary>
    public double? ExpiresInSeconds { get; set; }
}

public interface ICacheManagementAppService : IApplicationService
{
    /// <summary>
    /// cacheName is optional and defaults to null.
    /// </summary>
    Task<CacheOverviewDto> GetAsync(string? cacheName = null);
    /// <summary>
    /// The three clear methods go from narrow to wide: one key in one cache, then a whole cache by
    /// name, then all caches.
    /// </summary>
    Task ClearKeyAsync(string cacheName, string key);
    Task ClearCacheAsync(string cacheName);
    Task ClearAllAsync();
}
