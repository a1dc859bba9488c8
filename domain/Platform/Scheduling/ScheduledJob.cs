/*
 * A scheduled job (an executor key run on a cron schedule), its run history, and the executor
 * interface that each job key is implemented by.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.Platform;

/// <summary>
/// Holds both the job's definition and its runtime state. The constructor sets only the definition;
/// RunCount, RetryCount, the run times and the last-result fields start at their defaults and have
/// public setters for whoever runs the job.
/// </summary>
public class ScheduledJob : FullAuditedAggregateRoot<Guid>
{
    public virtual string Name { get; set; } = null!;
    /// <summary>The key of the IScheduledJobExecutor that runs this job.</summary>
    public virtual string JobKey { get; set; } = null!;
    public virtual string CronExpression { get; set; } = null!;
    public virtual string? Description { get; set; }
    public virtual bool IsEnabled { get; set; }
    public virtual bool IsRunning { get; set; }
    public virtual int MaxRetryCount { get; set; }
    public virtual int RetryCount { get; set; }
    public virtual DateTime? NextRunTime { get; set; }
    public virtual DateTime? LastRunTime { get; set; }
    public virtual long RunCount { get; set; }
    public virtual string? LastResult { get; set; }
    public virtual bool LastRunFailed { get; set; }

    protected ScheduledJob()
    {
    }

    /// <summary>
    /// NextRunTime starts as null here, so it is the caller that has to work out the first run from
    /// CronExpression.
    /// </summary>
    public ScheduledJob(Guid id, string name, string jobKey, string cronExpression, string? description, bool isEnabled) : base(id)
    {
        Name = name;
        JobKey = jobKey;
        CronExpression = cronExpression;
        Description = description;
        IsEnabled = isEnabled;
    }
}

/// <summary>
/// The explicit numbers keep stored values stable if the members are ever reordered.
/// </summary>
public enum ScheduledJobRunTrigger
{
    Scheduled = 0,
    Manual = 1
}

/// <summary>
/// Each run is its own aggregate. JobKey and JobName are copied in, so the history still reads
/// correctly after the job is renamed. Fields that identify the run are fixed at construction; the
/// outcome fields are set afterwards.
/// </summary>
public class ScheduledJobRun : BasicAggregateRoot<Guid>
{
    public virtual Guid JobId { get; protected set; }
    public virtual string JobKey { get; protected set; } = null!;
    public virtual string JobName { get; protected set; } = null!;
    public virtual ScheduledJobRunTrigger Trigger { get; protected set; }
    /// <summary>
    /// The attempt number is supplied by the caller and is not derived from the job's RetryCount
    /// here.
    /// </summary>
    public virtual int Attempt { get; protected set; }
    public virtual DateTime StartTime { get; protected set; }
    /// <summary>
    /// EndTime, DurationMs, Success, Result and Error stay at their defaults until the caller fills
    /// them in when the run ends.
    /// </summary>
    public virtual DateTime? EndTime { get; set; }
    public virtual long DurationMs { get; set; }
    public virtual bool Success { get; set; }
    public virtual string? Result { get; set; }
    public virtual string? Error { get; set; }

    protected ScheduledJobRun()
    {
    }

    public ScheduledJobRun(Guid id, Guid jobId, string jobKey, string jobName, ScheduledJobRunTrigger trigger, int attempt, DateTime startTime)
        : base(id)
    {
        JobId = jobId;
        JobKey = jobKey;
        JobName = jobName;
        Trigger = trigger;
        Attempt = attempt;
        StartTime = startTime;
    }
}

/// <summary>One kind of scheduled work; a job runs the executor whose Key is its JobKey.</summary>
public interface IScheduledJobExecutor
{
    string Key { get; }
    string DisplayName { get; }
    string Description { get; }
    Task<string> ExecuteAsync(CancellationToken cancellationToken = default);
}
