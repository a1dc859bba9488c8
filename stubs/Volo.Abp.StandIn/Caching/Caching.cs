/*
 * Stand-in for Volo.Abp.Caching: typed distributed caches over Microsoft's IDistributedCache (Redis
 * in the host), JSON-serialized, keyed by cache name and, unless the item ignores tenancy, by tenant.
 */
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Caching
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CacheNameAttribute : Attribute
    {
        public string Name { get; }
        public CacheNameAttribute(string name) { Name = name; }

        public static string GetCacheName(Type cacheItemType)
            => (cacheItemType.GetCustomAttributes(typeof(CacheNameAttribute), true).FirstOrDefault() as CacheNameAttribute)?.Name
               ?? cacheItemType.FullName!.RemovePostFix("CacheItem");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class IgnoreMultiTenancyAttribute : Attribute { }

    public interface IDistributedCache<TCacheItem> : IDistributedCache<TCacheItem, string> where TCacheItem : class { }

    public interface IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        TCacheItem? Get(TCacheKey key, bool? hideErrors = null, bool considerUow = false);
        Task<TCacheItem?> GetAsync(TCacheKey key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);
        Task<TCacheItem?> GetOrAddAsync(TCacheKey key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions>? optionsFactory = null,
            bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);
        void Set(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions? options = null, bool? hideErrors = null, bool considerUow = false);
        Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions? options = null, bool? hideErrors = null,
            bool considerUow = false, CancellationToken token = default);
        Task RefreshAsync(TCacheKey key, bool? hideErrors = null, CancellationToken token = default);
        Task RemoveAsync(TCacheKey key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);
    }

    public class DistributedCache<TCacheItem, TCacheKey> : IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        private readonly IDistributedCache _cache;
        private readonly ICurrentTenant _currentTenant;

        public DistributedCache(IDistributedCache cache, ICurrentTenant currentTenant)
        {
            _cache = cache;
            _currentTenant = currentTenant;
        }

        protected virtual string NormalizeKey(TCacheKey key)
        {
            var normalized = "c:" + CacheNameAttribute.GetCacheName(typeof(TCacheItem)) + ",k:" + key;
            if (_currentTenant.Id.HasValue && !typeof(TCacheItem).IsDefined(typeof(IgnoreMultiTenancyAttribute), true))
            {
                normalized = "t:" + _currentTenant.Id + "," + normalized;
            }
            return normalized;
        }

        /// <summary>
        /// hideErrors and considerUow are ignored throughout. Cache failures propagate, whereas ABP
        /// logs and swallows them by default, and writes are not deferred to the unit of work as
        /// ABP does.
        /// </summary>
        public TCacheItem? Get(TCacheKey key, bool? hideErrors = null, bool considerUow = false)
        {
            var bytes = _cache.Get(NormalizeKey(key));
            return bytes == null ? null : JsonSerializer.Deserialize<TCacheItem>(bytes);
        }

        public async Task<TCacheItem?> GetAsync(TCacheKey key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default)
        {
            var bytes = await _cache.GetAsync(NormalizeKey(key), token);
            return bytes == null ? null : JsonSerializer.Deserialize<TCacheItem>(bytes);
        }

        /// <summary>
        /// No lock is taken, so concurrent misses on one key may each run the factory. ABP
        /// serializes this with a lock and checks the cache again inside it.
        /// </summary>
        public async Task<TCacheItem?> GetOrAddAsync(TCacheKey key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions>? optionsFactory = null,
            bool? hideErrors = null, bool considerUow = false, CancellationToken token = default)
        {
            var value = await GetAsync(key, hideErrors, considerUow, token);
            if (value != null)
            {
                return value;
            }
            value = await factory();
            await SetAsync(key, value, optionsFactory?.Invoke(), hideErrors, considerUow, token);
            return value;
        }

        public void Set(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions? options = null, bool? hideErrors = null, bool considerUow = false)
            => _cache.Set(NormalizeKey(key), JsonSerializer.SerializeToUtf8Bytes(value), options ?? new DistributedCacheEntryOptions { SlidingExpiration = TimeSpan.FromMinutes(20) });

        public Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions? options = null, bool? hideErrors = null,
            bool considerUow = false, CancellationToken token = default)
            => _cache.SetAsync(NormalizeKey(key), JsonSerializer.SerializeToUtf8Bytes(value),
                options ?? new DistributedCacheEntryOptions { SlidingExpiration = TimeSpan.FromMinutes(20) }, token);

        public Task RefreshAsync(TCacheKey key, bool? hideErrors = null, CancellationToken token = default)
            => _cache.RefreshAsync(NormalizeKey(key), token);

        public Task RemoveAsync(TCacheKey key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default)
            => _cache.RemoveAsync(NormalizeKey(key), token);
    }

    public class DistributedCache<TCacheItem> : DistributedCache<TCacheItem, string>, IDistributedCache<TCacheItem> where TCacheItem : class
    {
        public DistributedCache(IDistributedCache cache, ICurrentTenant currentTenant) : base(cache, currentTenant) { }
    }
}
