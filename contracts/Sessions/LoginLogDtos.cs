/*
 * DTOs and the app service interface of the login log and online session pages.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Sessions;

/// <summary>
/// Filter of GetListAsync. Portal and Result are strings, like the same fields of LoginLogDto.
/// StartTime and EndTime are nullable, so either end of the time range can be left open.
/// </summary>
public class GetLoginLogsInput : PagedResultRequestDto
{
    public string? Keyword { get; set; }
    public string? Portal { get; set; }
    public string? Result { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
}

/// <summary>
/// Filter of GetOnlineAsync. It has a keyword and a portal but no time range.
/// </summary>
public class GetOnlineSessionsInput : PagedResultRequestDto
{
    public string? Keyword { get; set; }
    public string? Portal { get; set; }
}

/// <summary>
/// Returned by both GetListAsync and GetOnlineAsync. LoginTime is always set, while LogoutTime,
/// LastActivityTime and the duration fields are nullable.
/// </summary>
public class LoginLogDto
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public string? TenantName { get; set; }
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public string Portal { get; set; } = null!;
    public string Result { get; set; } = null!;
    public DateTime LoginTime { get; set; }
    public DateTime? LogoutTime { get; set; }
    public DateTime? LastActivityTime { get; set; }
    /// <summary>
    /// The duration comes in two forms: DurationSeconds as a number and DurationText as a display
    /// string; both are nullable.
    /// </summary>
    public int? DurationSeconds { get; set; }
    public string? DurationText { get; set; }
    public string? CloseReason { get; set; }
    public string? ClientIpAddress { get; set; }
    public string? BrowserInfo { get; set; }
    public string? FailReason { get; set; }
    /// <summary>Whether the session's heartbeat is alive; null when unknown.</summary>
    public bool? IsActive { get; set; }
}

/// <summary>
/// Result of GetOnlineSummaryAsync: four session counts and a flag saying whether heartbeat data is
/// available.
/// </summary>
public class OnlineSessionSummaryDto
{
    public int OnlineCount { get; set; }
    public int ActiveCount { get; set; }
    public int ZombieCount { get; set; }
    public int ScannedCount { get; set; }
    public bool HeartbeatAvailable { get; set; }
}

/// <summary>
/// Result of CloseStaleSessionsAsync. IdleTimeoutHours is a double, so a fractional value such as
/// 0.5, meaning half an hour, fits. EarliestLastActivityTime is nullable.
/// </summary>
public class LoginSessionCloseSummaryDto
{
    public int ScannedCount { get; set; }
    public int ClosedCount { get; set; }
    public double IdleTimeoutHours { get; set; }
    public DateTime? EarliestLastActivityTime { get; set; }
}

/// <summary>
/// CloseSessionAsync closes one session by id and returns a bool. CloseStaleSessionsAsync takes no
/// input and returns a count summary.
/// </summary>
public interface ILoginLogAdminAppService : IApplicationService
{
    Task<PagedResultDto<LoginLogDto>> GetListAsync(GetLoginLogsInput input);
    Task<PagedResultDto<LoginLogDto>> GetOnlineAsync(GetOnlineSessionsInput input);
    Task<OnlineSessionSummaryDto> GetOnlineSummaryAsync();
    Task<bool> CloseSessionAsync(Guid id);
    Task<LoginSessionCloseSummaryDto> CloseStaleSessionsAsync();
}
