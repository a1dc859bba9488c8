/*
 * Holds one batched session lookup: whether the store was read, and the activity for each portal
 * and user key.
 */
using System.Collections.Generic;

namespace RenraTia.Sessions;

/// <summary>批量会话活动查询结果</summary>
/// <param name="RedisAvailable">本次是否成功读取了会话存储；false 时调用方应退化为按库内最后活动时间判定</param>
/// <param name="Items">key = (portal, userId)</param>
public sealed record LoginSessionActivityBatch(
    bool RedisAvailable,
    IReadOnlyDictionary<LoginSessionActivityKey, LoginSessionActivity> Items)
{
    /// <summary>
    /// This result has no items and serves the no-key and unavailable paths. Items is never null,
    /// so TryGetValue simply misses.
    /// </summary>
    public static LoginSessionActivityBatch Empty(bool redisAvailable) =>
        new(redisAvailable, new Dictionary<LoginSessionActivityKey, LoginSessionActivity>());

    public bool TryGetValue(
        LoginSessionActivityKey key,
        out LoginSessionActivity activity) => Items.TryGetValue(key, out activity!);
}
