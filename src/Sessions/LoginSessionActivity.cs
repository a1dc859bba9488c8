using System;

namespace RenraTia.Sessions;

/// <summary>一个登录会话在「会话心跳存储（Redis）」中的活动结果</summary>
/// <param name="IsActive">会话心跳键（RenraTia:sess-act:{portal}:{userId}）是否仍存在</param>
/// <param name="LastActivityUtc">最近一次心跳写入时间（UTC）；Redis 不可用 / 键已过期时为 null</param>
public sealed record LoginSessionActivity(
    bool IsActive,
    DateTime? LastActivityUtc);
