/*
 * DTOs and app service interfaces of the system monitor (snapshot, trend, samples) and of the
 * metric alert rules.
 */
using Volo.Abp.Application.Services;

namespace RenraTia.Platform;

/// <summary>
/// The snapshot that IMonitorAppService.GetAsync returns. It mixes process figures, counts from the
/// database, and lists of disks and scheduled jobs. The memory, size and time fields are whole
/// numbers (long or int), so they can't hold fractions; CpuUsedSeconds and CpuPercent are the only
/// double fields.
/// </summary>
public class SystemInfoDto
{
    public string MachineName { get; set; } = null!;
    public string OsDescription { get; set; } = null!;
    public string FrameworkDescription { get; set; } = null!;
    public int ProcessorCount { get; set; }
    public long WorkingSetMb { get; set; }
    public long UptimeSeconds { get; set; }
    public string AbpVersion { get; set; } = null!;
    public string DatabaseName { get; set; } = null!;
    public DateTime ServerTime { get; set; }
    public long PrivateMemoryMb { get; set; }
    public long GcHeapMb { get; set; }
    public long TotalAllocatedMb { get; set; }
    public int GcGen0Collections { get; set; }
    public int GcGen1Collections { get; set; }
    public int GcGen2Collections { get; set; }
    public int ThreadPoolThreads { get; set; }
    public int ProcessThreads { get; set; }
    public double CpuUsedSeconds { get; set; }
    public double CpuPercent { get; set; }
    public long TotalUsers { get; set; }
    public long TotalTenants { get; set; }
    public long TotalNotices { get; set; }
    public bool DatabaseConnected { get; set; }
    public int DatabaseConnections { get; set; }
    public int DatabaseMaxConnections { get; set; }
    public long DatabaseSizeMb { get; set; }
    /// <summary>
    /// Disks and Jobs start as empty lists, so a snapshot filled without them serializes as empty
    /// arrays, not null.
    /// </summary>
    public List<DiskInfoDto> Disks { get; set; } = [];
    public List<ScheduledJobHealthDto> Jobs { get; set; } = [];
    /// <summary>
    /// JobsHealthy sits beside the per-job Unhealthy flags inside Jobs. Each is set on its own, and
    /// nothing in this type ties one to the other.
    /// </summary>
    public bool JobsHealthy { get; set; }
}

/// <summary>
/// TotalGb, FreeGb and UsedPercent are integer types, so any fraction is lost wherever these values
/// are filled in.
/// </summary>
public class DiskInfoDto
{
    public string Drive { get; set; } = null!;
    public long TotalGb { get; set; }
    public long FreeGb { get; set; }
    public int UsedPercent { get; set; }
}

public class ScheduledJobHealthDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public string JobKey { get; set; } = null!;
    public string CronExpression { get; set; } = null!;
    public bool IsEnabled { get; set; }
    public bool IsRunning { get; set; }
    /// <summary>
    /// Both run times are nullable, so either one can be left unset for a job.
    /// </summary>
    public DateTime? LastRunTime { get; set; }
    public DateTime? NextRunTime { get; set; }
    public long RunCount { get; set; }
    public string? LastResult { get; set; }
    public bool Unhealthy { get; set; }
}

/// <summary>
/// RangeHours is nullable, so a caller may leave it out. The RangeHours on MonitorTrendDto is a
/// plain int, so it always carries a value.
/// </summary>
public class MonitorTrendInput
{
    public int? RangeHours { get; set; }
}

/// <summary>
/// A trend comes back as one shared Labels list plus one MonitorTrendSeriesDto per entry in Series.
/// IntervalMinutes, RetentionDays, SampleCount and LastSampleTime travel in the same answer, and
/// LastSampleTime is nullable.
/// </summary>
public class MonitorTrendDto
{
    public int RangeHours { get; set; }
    public int BucketMinutes { get; set; }
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public int IntervalMinutes { get; set; }
    public int RetentionDays { get; set; }
    public List<string> Labels { get; set; } = [];
    public int SampleCount { get; set; }
    public DateTime? LastSampleTime { get; set; }
    public List<MonitorTrendSeriesDto> Series { get; set; } = [];
}

/// <summary>
/// Every list holds nullable elements, so a position in a series can carry no value rather than a
/// zero.
/// </summary>
public class MonitorTrendSeriesDto
{
    public string Source { get; set; } = null!;
    public List<double?> Cpu { get; set; } = [];
    public List<long?> WorkingSetMb { get; set; } = [];
    public List<long?> GcHeapMb { get; set; } = [];
    public List<int?> DbConnections { get; set; } = [];
}

/// <summary>
/// SampleNowAsync returns this type. DbConnections and DbSizeMb are nullable while the process
/// figures are not, so a sample can exist with no database values.
/// </summary>
public class MetricSampleDto
{
    public Guid Id { get; set; }
    public DateTime SampledAt { get; set; }
    public string Source { get; set; } = null!;
    public string MachineName { get; set; } = null!;
    public double CpuPercent { get; set; }
    public long WorkingSetMb { get; set; }
    public long GcHeapMb { get; set; }
    public int ThreadCount { get; set; }
    public int? DbConnections { get; set; }
    public long? DbSizeMb { get; set; }
}

/// <summary>
/// Besides the settings that SaveMetricAlertRuleDto also carries, a rule exposes fields the save
/// DTO has no slot for: Id, ReceiverUserName, ConsecutiveViolations, IsAlerting and LastAlertTime.
/// A client can read that state but can't write it through CreateAsync or UpdateAsync.
/// </summary>
public class MetricAlertRuleDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    /// <summary>
    /// MetricKind is a plain int rather than an enum, so the contract itself does not limit which
    /// values are sent.
    /// </summary>
    public int MetricKind { get; set; }
    public double Threshold { get; set; }
    public int ConsecutivePoints { get; set; }
    public int CooldownMinutes { get; set; }
    public Guid? ReceiverUserId { get; set; }
    public string? ReceiverUserName { get; set; }
    public string? EmailReceiver { get; set; }
    public string? WeComWebhook { get; set; }
    public bool IsEnabled { get; set; }
    public int ConsecutiveViolations { get; set; }
    public bool IsAlerting { get; set; }
    public DateTime? LastAlertTime { get; set; }
}

/// <summary>
/// ConsecutivePoints starts at 1 and IsEnabled at true. A body that leaves them out therefore binds
/// to 1 and true, not to 0 and false.
/// </summary>
public class SaveMetricAlertRuleDto
{
    public string Name { get; set; } = null!;
    public int MetricKind { get; set; }
    public double Threshold { get; set; }
    public int ConsecutivePoints { get; set; } = 1;
    public int CooldownMinutes { get; set; }
    public Guid? ReceiverUserId { get; set; }
    public bool IsEnabled { get; set; } = true;
    public string? EmailReceiver { get; set; }
    public string? WeComWebhook { get; set; }
}

/// <summary>
/// EvaluateNowAsync answers with this type. It holds three counts, the newest sample time
/// (nullable, so it may be absent) and a Summary string.
/// </summary>
public class MetricAlertEvaluateResultDto
{
    public int EvaluatedCount { get; set; }
    public int AlertCount { get; set; }
    public int RecoverCount { get; set; }
    public DateTime? LatestSampleTime { get; set; }
    public string Summary { get; set; } = null!;
}

/// <summary>
/// Level and Status are free strings here, not enums.
/// </summary>
public class MetricAlertMessageDto
{
    public Guid Id { get; set; }
    public DateTime CreationTime { get; set; }
    public string Subject { get; set; } = null!;
    public string Content { get; set; } = null!;
    public string Level { get; set; } = null!;
    public string Status { get; set; } = null!;
}

/// <summary>
/// IApplicationService is ABP's marker interface for application services. ABP's dependency
/// injection and auto API controllers recognize types that implement it.
/// </summary>
public interface IMonitorAppService : IApplicationService
{
    Task<SystemInfoDto> GetAsync();
    Task<MonitorTrendDto> GetTrendAsync(MonitorTrendInput input);
    Task<MetricSampleDto> SampleNowAsync();
}

/// <summary>
/// GetRecentMessagesAsync has no default for maxCount, so every caller must say how many messages
/// it wants.
/// </summary>
public interface IMetricAlertAppService : IApplicationService
{
    Task<List<MetricAlertRuleDto>> GetListAsync();
    Task<MetricAlertRuleDto> CreateAsync(SaveMetricAlertRuleDto input);
    Task<MetricAlertRuleDto> UpdateAsync(Guid id, SaveMetricAlertRuleDto input);
    Task DeleteAsync(Guid id);
    Task<MetricAlertEvaluateResultDto> EvaluateNowAsync();
    Task<List<MetricAlertMessageDto>> GetRecentMessagesAsync(int maxCount);
}
