/*
 * DTOs and app service interfaces of the log pages: audit logs, security (sign-in) logs and the
 * system log.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Platform;

/// <summary>
/// Paging comes from PagedResultRequestDto. Every filter is nullable, including HasException, which
/// is a nullable bool.
/// </summary>
public class GetAuditLogsInput : PagedResultRequestDto
{
    public string? FilterText { get; set; }
    public bool? HasException { get; set; }
    public string? CorrelationId { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
}

/// <summary>
/// The list row of the audit log, which AuditLogDetailDto extends.
/// </summary>
public class AuditLogDto
{
    public Guid Id { get; set; }
    public DateTime ExecutionTime { get; set; }
    public string? UserName { get; set; }
    public string? HttpMethod { get; set; }
    public string? Url { get; set; }
    public int? HttpStatusCode { get; set; }
    public int ExecutionDuration { get; set; }
    public string? ClientIpAddress { get; set; }
    public string? ApplicationName { get; set; }
    public bool HasException { get; set; }
    public string? ExceptionMessage { get; set; }
    public string? CorrelationId { get; set; }
}

/// <summary>
/// The detail view adds the exception text, client and browser info, and the actions and entity
/// changes. Both lists start empty.
/// </summary>
public class AuditLogDetailDto : AuditLogDto
{
    public string? Exceptions { get; set; }
    public string? ClientId { get; set; }
    public string? BrowserInfo { get; set; }
    public List<AuditLogActionDto> Actions { get; set; } = [];
    public List<EntityChangeDto> EntityChanges { get; set; } = [];
}

public class AuditLogActionDto
{
    public Guid Id { get; set; }
    public string ServiceName { get; set; } = null!;
    public string MethodName { get; set; } = null!;
    public string Parameters { get; set; } = null!;
    public DateTime ExecutionTime { get; set; }
    public int ExecutionDuration { get; set; }
}

/// <summary>
/// Changes are nested three levels deep: an audit log holds entity changes, and each entity change
/// holds property changes.
/// </summary>
public class EntityChangeDto
{
    public Guid Id { get; set; }
    public DateTime ChangeTime { get; set; }
    /// <summary>
    /// ChangeType is a string, and EntityId is nullable.
    /// </summary>
    public string ChangeType { get; set; } = null!;
    public string EntityTypeFullName { get; set; } = null!;
    public string? EntityId { get; set; }
    public List<EntityPropertyChangeDto> PropertyChanges { get; set; } = [];
}

public class EntityPropertyChangeDto
{
    public Guid Id { get; set; }
    public string PropertyName { get; set; } = null!;
    public string PropertyTypeFullName { get; set; } = null!;
    /// <summary>
    /// Both values are nullable strings.
    /// </summary>
    public string? OriginalValue { get; set; }
    public string? NewValue { get; set; }
}

public interface IAuditLogsAppService : IApplicationService
{
    Task<PagedResultDto<AuditLogDto>> GetListAsync(GetAuditLogsInput input);
    Task<AuditLogDetailDto> GetAsync(Guid id);
}

public class GetSecurityLogsInput : PagedResultRequestDto
{
    public string? FilterText { get; set; }
    /// <summary>"Succeeded" or "Failed".</summary>
    public string? Result { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
}

/// <summary>
/// Only a list is offered for security logs; ISecurityLogsAppService has no detail method.
/// </summary>
public class SecurityLogDto
{
    public Guid Id { get; set; }
    public DateTime CreationTime { get; set; }
    public string? Action { get; set; }
    public string? Identity { get; set; }
    public string? UserName { get; set; }
    public Guid? UserId { get; set; }
    public string? ClientIpAddress { get; set; }
    public string? BrowserInfo { get; set; }
    public string? ClientId { get; set; }
    public string? ApplicationName { get; set; }
    public string? CorrelationId { get; set; }
}

public interface ISecurityLogsAppService : IApplicationService
{
    Task<PagedResultDto<SecurityLogDto>> GetListAsync(GetSecurityLogsInput input);
}

/// <summary>
/// Unlike the other two log inputs, this one extends PagedAndSortedResultRequestDto, so it also
/// carries a Sorting string. Its range starts at BeginTime rather than StartTime.
/// </summary>
public class GetSystemLogsInput : PagedAndSortedResultRequestDto
{
    public string? Level { get; set; }
    public string? TraceId { get; set; }
    public string? Logger { get; set; }
    public string? RequestPath { get; set; }
    public string? FilterText { get; set; }
    public DateTime? BeginTime { get; set; }
    public DateTime? EndTime { get; set; }
}

public class SystemLogDto
{
    public Guid Id { get; set; }
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// Level and Message are non-null here, while Level in the input is a nullable filter.
    /// </summary>
    public string Level { get; set; } = null!;
    public string? TraceId { get; set; }
    public string? Logger { get; set; }
    public string? RequestPath { get; set; }
    public string Message { get; set; } = null!;
    public string? Exception { get; set; }
}

/// <summary>
/// The counts are ints split into Warning, Error and Fatal, plus AffectedRequests.
/// </summary>
public class SystemLogStatsDto
{
    public int WarningCount { get; set; }
    public int ErrorCount { get; set; }
    public int FatalCount { get; set; }
    public int AffectedRequests { get; set; }
}

public interface ISystemLogsAppService : IApplicationService
{
    Task<PagedResultDto<SystemLogDto>> GetListAsync(GetSystemLogsInput input);
    /// <summary>
    /// GetStatsAsync takes no parameters.
    /// </summary>
    Task<SystemLogStatsDto> GetStatsAsync();
}
