/*
 * The project's named caches over the distributed cache (Redis in the host). IRenraTiaCache reads
 * through a loader and records each key it stores in ICacheKeyRegistry (kept in Redis too), so the
 * cache page can list the keys and clear one key, one cache or all of them.
 */
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using StackExchange.Redis;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Caching;

public class CacheEntryInfo
{
    public string CacheName { get; set; } = null!;
    public string Key { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime LastAccessAt { get; set; }
    /// <summary>Time left until the entry expires; null when it has no expiry.</summary>
    public TimeSpan? ExpiresIn { get; set; }
}

public interface ICacheKeyRegistry
{
    IReadOnlyList<CacheEntryInfo> GetEntries();
}

public interface IRenraTiaCache
{
    Task<T> GetOrAddAsync<T>(string cacheName, string key, Func<Task<T>> factory, TimeSpan? ttl = null);
    Task RemoveAsync(string cacheName, string key);
    Task ClearAsync(string cacheName);
    Task ClearAllAsync();
}

/// <summary>
/// Keys stored through IRenraTiaCache, with their creation, last access and expiry, kept in Redis
/// hashes beside the entries (one field per entry's store key: the entry in one, its last access in
/// another, so a cache hit records it with one write), so every host instance and a restarted host
/// see the entries that Redis still holds.
/// </summary>
public class CacheKeyRegistry : ICacheKeyRegistry, ISingletonDependency
{
    private const string RedisKey = "RenraTia:CacheKeyRegistry";
    private const string AccessRedisKey = RedisKey + ":LastAccess";

    private record Entry(string CacheName, string Key, DateTime CreatedAt, DateTime? ExpiresAt);

    private readonly IConnectionMultiplexer _redis;
    private readonly IClock _clock;

    public CacheKeyRegistry(IConnectionMultiplexer redis, IClock clock)
    {
        _redis = redis;
        _clock = clock;
    }

    private IDatabase Database => _redis.GetDatabase();

    public void Register(string cacheName, string key, TimeSpan? ttl)
    {
        var now = _clock.Now;
        var field = RenraTiaCache.StoreKey(cacheName, key);
        Database.HashSet(RedisKey, field, JsonSerializer.Serialize(new Entry(cacheName, key, now, ttl.HasValue ? now + ttl.Value : null)));
        Database.HashDelete(AccessRedisKey, field);
    }

    public void Touch(string cacheName, string key)
        => Database.HashSet(AccessRedisKey, RenraTiaCache.StoreKey(cacheName, key), _clock.Now.ToBinary(), flags: CommandFlags.FireAndForget);

    public void Remove(string cacheName, string key)
    {
        var field = RenraTiaCache.StoreKey(cacheName, key);
        Database.HashDelete(RedisKey, field);
        Database.HashDelete(AccessRedisKey, field);
    }

    public IReadOnlyList<CacheEntryInfo> GetEntries()
    {
        var now = _clock.Now;
        var entries = Database.HashGetAll(RedisKey).Select(e => JsonSerializer.Deserialize<Entry>(e.Value.ToString())!).ToList();
        var accesses = Database.HashGetAll(AccessRedisKey).ToDictionary(e => e.Name.ToString(), e => DateTime.FromBinary((long)e.Value));
        foreach (var expired in entries.Where(e => e.ExpiresAt <= now))
        {
            Remove(expired.CacheName, expired.Key);
        }
        return entries
            .Where(e => !(e.ExpiresAt <= now))
            .Select(e => new CacheEntryInfo
            {
                CacheName = e.CacheName,
                Key = e.Key,
                CreatedAt = e.CreatedAt,
                LastAccessAt = accesses.GetValueOrDefault(RenraTiaCache.StoreKey(e.CacheName, e.Key), e.CreatedAt),
                ExpiresIn = e.ExpiresAt - now
            })
            .OrderBy(e => e.CacheName).ThenBy(e => e.Key)
            .ToList();
    }
}

public class RenraTiaCache : IRenraTiaCache, ITransientDependency
{
    private readonly IDistributedCache _cache;
    private readonly CacheKeyRegistry _registry;
    private readonly ICurrentTenant _currentTenant;

    public RenraTiaCache(IDistributedCache cache, CacheKeyRegistry registry, ICurrentTenant currentTenant)
    {
        _cache = cache;
        _registry = registry;
        _currentTenant = currentTenant;
    }

    /// <summary>Registry key: the caller's key, prefixed by the tenant so tenants do not share entries.</summary>
    private string RegistryKey(string key) => _currentTenant.Id.HasValue ? $"t:{_currentTenant.Id}:{key}" : key;

    internal static string StoreKey(string cacheName, string registryKey) => $"RenraTia:{cacheName}:{registryKey}";

    public async Task<T> GetOrAddAsync<T>(string cacheName, string key, Func<Task<T>> factory, TimeSpan? ttl = null)
    {
        var registryKey = RegistryKey(key);
        var bytes = await _cache.GetAsync(StoreKey(cacheName, registryKey));
        if (bytes != null)
        {
            _registry.Touch(cacheName, registryKey);
            return JsonSerializer.Deserialize<T>(bytes)!;
        }
        var value = await factory();
        var options = new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = ttl };
        await _cache.SetAsync(StoreKey(cacheName, registryKey), JsonSerializer.SerializeToUtf8Bytes(value), options);
        _registry.Register(cacheName, registryKey, ttl);
        return value;
    }

    public async Task RemoveAsync(string cacheName, string key)
    {
        await _cache.RemoveAsync(StoreKey(cacheName, key));
        _registry.Remove(cacheName, key);
    }

    public async Task ClearAsync(string cacheName)
    {
        foreach (var entry in _registry.GetEntries().Where(e => e.CacheName == cacheName))
        {
            await RemoveAsync(entry.CacheName, entry.Key);
        }
    }

    public async Task ClearAllAsync()
    {
        foreach (var entry in _registry.GetEntries())
        {
            await RemoveAsync(entry.CacheName, entry.Key);
        }
    }
}
