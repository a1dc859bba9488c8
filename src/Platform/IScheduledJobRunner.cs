namespace RenraTia.Platform;

/// <summary>
/// 调度任务执行器：负责锁占用、执行、结果持久化与重试调度。
/// </summary>
public interface IScheduledJobRunner
{
    /// <summary>
    /// 执行一个任务执行器并返回执行结果（不含持久化）。
    /// </summary>
    Task<ScheduledJobExecution> ExecuteAsync(IScheduledJobExecutor executor, CancellationToken cancellationToken = default);

    /// <summary>
    /// 持久化本次执行并推进下次运行时间。
    /// </summary>
    Task<bool> RecordAsync(ScheduledJob job, ScheduledJobExecution execution, ScheduledJobRunTrigger trigger, int attempt, bool allowRetry);

    /// <summary>
    /// 尝试写回任务统计字段。
    /// </summary>
    Task TryUpdateJobAsync(ScheduledJob job);
}
