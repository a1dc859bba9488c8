/*
 * Reads session heartbeats from Redis for pairs of portal and user. Both overloads go through the
 * batch method. It gets a database from TryGetDatabase, then starts a heartbeat existence check
 * and a last-activity read for each distinct pair. It awaits all of them under one two-second
 * limit. Any failure yields an empty batch flagged unavailable, never an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using StackExchange.Redis;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Sessions;

/// <summary>
/// 登录会话活跃度探测服务（read-only）。用「会话心跳键是否存在」判定一个登录会话是否还活跃。
/// </summary>
/// <remarks>
/// IConnectionMultiplexer 通过 IAbpLazyServiceProvider 懒获取；Redis 未配置或不可用时
/// 返回 RedisAvailable = false。
/// </remarks>
public class LoginSessionActivityProbe : ITransientDependency
{
    public ILogger<LoginSessionActivityProbe> Logger { get; set; } = NullLogger<LoginSessionActivityProbe>.Instance;

    private readonly IAbpLazyServiceProvider _serviceProvider;

    /// <summary>会话心跳（Active）键前缀</summary>
    public const string ActiveKeyPrefix = "RenraTia:sess-act:";

    /// <summary>会话最近活动时间（LastActivity）键前缀</summary>
    public const string LastActivityKeyPrefix = "RenraTia:sess-last:";

    /// <summary>单次批量探测的整体超时（毫秒）</summary>
    private const int ReadTimeoutMilliseconds = 2000;

    public LoginSessionActivityProbe(IAbpLazyServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public static string BuildActiveKey(string portal, Guid userId) =>
        $"{ActiveKeyPrefix}{portal}:{userId}";

    public static string BuildLastActivityKey(string portal, Guid userId) =>
        $"{LastActivityKeyPrefix}{portal}:{userId}";

    /// <summary>
    /// 探测一组候选会话的会话心跳存在性 + 最近活动时间。
    /// Redis 不可用 / 网络异常 / 超时：返回 <c>RedisAvailable = false</c> 且不含任何项。
    /// </summary>
    public virtual async Task<LoginSessionActivityBatch> GetActivityAsync(
        IEnumerable<LoginSessionActivityKey> keys,
        CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<LoginSessionActivityKey, LoginSessionActivity>();
        // Duplicates are dropped because ToDictionary below throws on a repeated key, so a pair
        // asked for twice gets one set of reads.
        var keyList = keys.Distinct().ToList();
        if (keyList.Count == 0)
        {
            // With nothing to look up, no Redis round trip is made and the store counts as
            // available.
            return LoginSessionActivityBatch.Empty(redisAvailable: true);
        }

        var database = TryGetDatabase();
        if (database == null)
        {
            // When Redis is not registered, is disconnected or fails to resolve, the batch is
            // reported as unavailable and no command is issued.
            return LoginSessionActivityBatch.Empty(redisAvailable: false);
        }

        try
        {
            // All 2 × n commands start before any await, so with 3 keys, 6 reads run concurrently.
            var activeTasks = keyList.ToDictionary(x => x, x => database.KeyExistsAsync(BuildActiveKey(x.Portal, x.UserId), CommandFlags.None));
            var lastTasks = keyList.ToDictionary(x => x, x => database.StringGetAsync(BuildLastActivityKey(x.Portal, x.UserId), CommandFlags.None));

            // The 2000 ms limit covers the whole batch, not each read. A timeout or a cancelled
            // token throws here into the catch, so cancellation is also reported as unavailable.
            await Task.WhenAll(activeTasks.Values.Cast<Task>().Concat(lastTasks.Values))
                .WaitAsync(TimeSpan.FromMilliseconds(ReadTimeoutMilliseconds), cancellationToken);

            foreach (var key in keyList)
            {
                // Reading Result does not block, because every task has finished at the await, and
                // a faulted one would already have thrown.
                var lastRaw = lastTasks[key].Result; // RedisValue.Null 表示该键不存在
                result[key] = new LoginSessionActivity(
                    activeTasks[key].Result,
                    ParseLastActivityUtc((string?)lastRaw));
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(
                ex,
                "读取 Redis 会话心跳失败，本次判定退化为按库内最后活动时间");
            // Partial results are discarded, so one failing read makes the whole batch
            // unavailable.
            return LoginSessionActivityBatch.Empty(redisAvailable: false);
        }

        return new LoginSessionActivityBatch(true, result);
    }

    /// <summary>单 (Portal,UserId) 活动查询</summary>
    public virtual async Task<LoginSessionActivity> GetActivityAsync(
        string portal,
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        var key = new LoginSessionActivityKey(portal, userId);
        var batch = await GetActivityAsync(new[] { key }, cancellationToken);

        // A missing item means either an expired heartbeat or an unavailable store. Both give
        // inactive with no time.
        return batch.TryGetValue(key, out var v)
            ? v
            : new LoginSessionActivity(false, null);
    }

    private static DateTime? ParseLastActivityUtc(string? raw)
    {
        // Null comes from a missing last-activity key, and blank text is treated the same way.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        if (!DateTime.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var dt))
        {
            return null;
        }

        // A value parsed without the UTC kind is relabelled as UTC, and its clock value is not
        // shifted.
        return dt.Kind == DateTimeKind.Utc ? dt : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
    }

    /// <summary>
    /// 懒获取 IDatabase：未注册 IConnectionMultiplexer（Redis 未启用）或连接不可用时返回 null。
    /// </summary>
    private IDatabase? TryGetDatabase()
    {
        try
        {
            var multiplexer = _serviceProvider.LazyGetService<IConnectionMultiplexer>();
            if (multiplexer == null)
            {
                Logger.LogDebug("未注册 IConnectionMultiplexer（Redis 未启用），会话心跳判定退化为库内时间");
                return null;
            }

            // This is checked before any command, so a dropped connection is reported at once
            // rather than through failing reads.
            if (!multiplexer.IsConnected)
            {
                Logger.LogWarning("Redis 连接当前不可用，会话心跳判定退化为库内时间");
                return null;
            }

            return multiplexer.GetDatabase();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "获取 Redis 连接失败，会话心跳判定退化为库内时间");
            return null;
        }
    }
}
