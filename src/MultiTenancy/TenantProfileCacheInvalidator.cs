/*
 * Deletes or rewrites a tenant's cached brand, display-brand and profile entries in Redis, and
 * removes cached OpenIddict application entries by key pattern. Every public method first asks
 * TryGetDatabase for a connection and returns an empty or default result when none is available,
 * so callers never need Redis to be configured. Exact keys are built from InstanceName and the
 * tenant id, while OpenIddict keys are found by scanning one server through RemoveByPatternAsync.
 * InvalidateAsync reports what it removed through the nested Result type.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Branding;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using Volo.Abp.DependencyInjection;

namespace RenraTia.MultiTenancy;

/// <summary>
/// 租户档案 / 品牌类展示数据变更后的 Redis 缓存失效与同步写入。
/// 失效清单：
/// <list type="number">
///   <item><description>
///   品牌键：原始品牌（<c>TenantBrandCacheKey.PhysicalBrandKey</c>）与显示品牌（<c>TenantBrandCacheKey.PhysicalBrandDisplayKey</c>）。
///   管理员修改品牌 / 租户名称后，可用 <see cref="SetBrandAsync"/> 同步写新值。
///   </description></item>
///   <item><description>
///   档案键：<c>TenantBrandCacheKey.PhysicalProfileKey</c>。
///   </description></item>
///   <item><description>
///   OpenIddict 应用模型：按 <c>TenantBrandCacheKey.OpenIddictScanPattern</c> 扫描匹配的键并删除。
///   </description></item>
/// </list>
/// Redis 不可用时全部静默降级为无操作。
/// </summary>
public class TenantProfileCacheInvalidator : ITransientDependency
{
    /// <summary>
    /// Number of keys requested per page when RemoveByPatternAsync scans the server.
    /// </summary>
    private const int ScanPageSize = 500;
    private readonly IAbpLazyServiceProvider _serviceProvider;
    private readonly IConfiguration _configuration;
    private readonly ILogger<TenantProfileCacheInvalidator> _logger;

    public TenantProfileCacheInvalidator(
        IAbpLazyServiceProvider serviceProvider,
        IConfiguration configuration,
        ILogger<TenantProfileCacheInvalidator> logger)
    {
        _serviceProvider = serviceProvider;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Prefix for every physical key, read from configuration on each access, with "RenraTia:"
    /// used when the setting is missing or empty.
    /// </summary>
    private string InstanceName
    {
        get
        {
            var instanceName = _configuration["Redis:InstanceName"];
            return string.IsNullOrEmpty(instanceName) ? "RenraTia:" : instanceName;
        }
    }

    /// <summary>清除某租户在 Redis 中的品牌/档案缓存键，并可选清除 OpenIddict 应用模型缓存；Redis 不可用时静默降级。</summary>
    public async Task<Result> InvalidateAsync(Guid tenantId, bool includeOpenIddict = true)
    {
        // With no Redis this fresh Result is returned as is: all counts 0, RedisScanned false and
        // Error null, so Success is still true.
        var result = new Result();
        var database = TryGetDatabase();
        if (database == null)
        {
            return result;
        }

        result.RedisScanned = true;

        try
        {
            var brandKey = TenantBrandCacheKey.PhysicalBrandKey(InstanceName, tenantId);
            // KeyDeleteAsync returns true only when the key existed, so the counts reflect real
            // removals; a cached brand with no display brand gives BrandKeysRemoved 1.
            if (await database.KeyDeleteAsync(brandKey))
            {
                result.BrandKeysRemoved++;
            }

            var displayKey = TenantBrandCacheKey.PhysicalBrandDisplayKey(InstanceName, tenantId);
            if (await database.KeyDeleteAsync(displayKey))
            {
                result.BrandKeysRemoved++;
            }

            var profileKey = TenantBrandCacheKey.PhysicalProfileKey(InstanceName, tenantId);
            if (await database.KeyDeleteAsync(profileKey))
            {
                result.ProfileKeysRemoved++;
            }
        }
        catch (Exception ex)
        {
            // A failure here returns at once, so the OpenIddict scan is skipped and the counts
            // keep only the keys deleted before the error.
            result.Error = $"精确键清除失败：{ex.Message}";
            _logger.LogWarning(ex, "清除租户 {TenantId} 的品牌/档案缓存键失败。", tenantId);
            return result;
        }

        if (includeOpenIddict)
        {
            try
            {
                result.OpenIddictKeysRemoved = await RemoveByPatternAsync(database, TenantBrandCacheKey.OpenIddictScanPattern(InstanceName));
            }
            catch (Exception ex)
            {
                // This failure keeps the brand and profile counts already gathered and only
                // records the error text.
                result.Error = $"OpenIddict 应用模型缓存扫描失败：{ex.Message}";
                _logger.LogWarning(ex, "扫描清除 OpenIddict 应用模型缓存失败。");
            }
        }

        return result;
    }

    /// <summary>
    /// 单独清除 OpenIddict 应用模型缓存。Redis 不可用时静默降级返回 0。
    /// </summary>
    public async Task<(int removed, bool redisScanned)> InvalidateOpenIddictApplicationsAsync()
    {
        var database = TryGetDatabase();
        if (database == null)
        {
            return (0, false);
        }

        // When no server endpoint is found the scan yields 0, but the tuple still reports
        // redisScanned true, because only the database check decides that flag.
        var removed = await RemoveByPatternAsync(database, TenantBrandCacheKey.OpenIddictScanPattern(InstanceName));
        return (removed, true);
    }

    /// <summary>管理员保存后直接写新值（支持传空表示删除），避免旧值在缓存里继续展示。</summary>
    public async Task<bool> SetBrandAsync(Guid tenantId, string? brandName, string? displayName)
    {
        var database = TryGetDatabase();
        if (database == null)
        {
            return false;
        }

        var brandKey = TenantBrandCacheKey.PhysicalBrandKey(InstanceName, tenantId);
        var displayKey = TenantBrandCacheKey.PhysicalBrandDisplayKey(InstanceName, tenantId);
        // Both keys are written in turn, and the method returns true only when both syncs report
        // success.
        var brandSynced = await SyncOneAsync(database, brandKey, brandName);
        var displaySynced = await SyncOneAsync(database, displayKey, displayName);
        return brandSynced && displaySynced;
    }

    /// <summary>
    /// A blank or whitespace value deletes the key and counts as synced; otherwise the trimmed
    /// value is written with no expiry, so " Acme " is cached as "Acme".
    /// </summary>
    private static async Task<bool> SyncOneAsync(IDatabase database, string key, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            await database.KeyDeleteAsync(key);
            return true;
        }

        return await database.StringSetAsync(key, value.Trim());
    }

    /// <summary>读取单个租户在 Redis 中缓存的原始品牌名（用于排查菜单仍显示旧名的原因）。</summary>
    public async Task<string?> GetBrandAsync(Guid tenantId)
    {
        var database = TryGetDatabase();
        if (database == null)
        {
            return null;
        }

        var value = await database.StringGetAsync(TenantBrandCacheKey.PhysicalBrandKey(InstanceName, tenantId));
        // Null stands both for a missing key and for no Redis connection, so callers cannot tell
        // the two apart.
        return value.HasValue ? value.ToString() : null;
    }

    /// <summary>
    /// Same lookup as GetBrandAsync, but for the display-brand key.
    /// </summary>
    public async Task<string?> GetDisplayBrandAsync(Guid tenantId)
    {
        var database = TryGetDatabase();
        if (database == null)
        {
            return null;
        }

        var value = await database.StringGetAsync(TenantBrandCacheKey.PhysicalBrandDisplayKey(InstanceName, tenantId));
        return value.HasValue ? value.ToString() : null;
    }

    private async Task<int> RemoveByPatternAsync(IDatabase database, string pattern)
    {
        var server = TryGetServer();
        if (server == null)
        {
            return 0;
        }

        var removed = 0;

        // KeysAsync walks this one server's keyspace in pages and each match is deleted on its
        // own; a key already gone at delete time is not counted.
        await foreach (var key in server.KeysAsync(pattern: pattern, pageSize: ScanPageSize))
        {
            if (await database.KeyDeleteAsync(key))
            {
                removed++;
            }
        }

        return removed;
    }

    private IDatabase? TryGetDatabase()
    {
        try
        {
            // LazyGetService resolves the multiplexer only when first needed and yields null when
            // none is registered; a disconnected multiplexer is treated the same as no Redis.
            var multiplexer = _serviceProvider.LazyGetService<IConnectionMultiplexer>();
            return multiplexer is { IsConnected: true } ? multiplexer.GetDatabase() : null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "获取 Redis 连接失败，缓存失效降级为无操作。");
            return null;
        }
    }

    private IServer? TryGetServer()
    {
        try
        {
            var multiplexer = _serviceProvider.LazyGetService<IConnectionMultiplexer>();
            if (multiplexer == null || !multiplexer.IsConnected)
            {
                return null;
            }

            // Only the first endpoint is used, so the pattern scan covers that one server.
            var endPoint = multiplexer.GetEndPoints().FirstOrDefault();
            return endPoint == null ? null : multiplexer.GetServer(endPoint);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "获取 Redis Server 失败，跳过前缀扫描。");
            return null;
        }
    }

    public sealed class Result
    {
        /// <summary>清除的品牌键数量（原始品牌 + 端点显示品牌）。</summary>
        public int BrandKeysRemoved { get; set; }

        public int ProfileKeysRemoved { get; set; }

        public int OpenIddictKeysRemoved { get; set; }

        public bool RedisScanned { get; set; }

        public string? Error { get; set; }

        /// <summary>
        /// Success depends only on Error, so a run without Redis still counts as successful;
        /// RedisScanned tells the two cases apart.
        /// </summary>
        public bool Success => Error == null;

        /// <summary>
        /// Joins the three counts into one line with a note on whether Redis was reached.
        /// </summary>
        public string Summary
            => $"品牌键 {BrandKeysRemoved}、档案键 {ProfileKeysRemoved}、OpenIddict 应用模型键 {OpenIddictKeysRemoved}"
               + (RedisScanned ? "（已扫描 Redis）" : "（Redis 未启用）");
    }
}
