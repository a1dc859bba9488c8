using System;

namespace RenraTia.Sessions;

/// <summary>
/// 在线会话活跃查询的批量键（归属 Portal + UserId）。
/// </summary>
public readonly record struct LoginSessionActivityKey(string Portal, Guid UserId);
