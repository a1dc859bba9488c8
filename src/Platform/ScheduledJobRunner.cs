/*
 * Runs one scheduled-job executor and records the outcome, shared by automatic and manual
 * triggers. ExecuteAsync times the executor and turns any exception into an error result.
 * RecordAsync then writes a run history row and updates the job's bookkeeping through
 * ApplyAccounting. ApplyAccounting picks the next due time from either the 30-second retry delay
 * or the Cron expression. Callers run ExecuteAsync and then RecordAsync, and each of the two
 * database writes logs its own failure instead of throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Timing;

namespace RenraTia.Platform;

/// <summary>一次任务执行的原始结果：执行器返回值，或抛出的异常（转成失败结果）。</summary>
public sealed record ScheduledJobExecution(DateTime StartTime, DateTime EndTime, string? Result, string? Error)
{
    /// <summary>是否执行成功（没有抛异常）。</summary>
    public bool Success => Error == null;

    /// <summary>耗时，单位毫秒。</summary>
    public long DurationMs => (long)(EndTime - StartTime).TotalMilliseconds;
}

/// <summary>
/// 任务执行器的统一运行入口：自动触发与手动触发共用同一套执行与记账逻辑。
///
/// 本类负责执行与结果落库；<b>守卫</b>（领取槽位、互斥锁、冷却、重试预算）由调用方各自把控。
/// </summary>
public class ScheduledJobRunner : IScheduledJobRunner, ITransientDependency
{
    /// <summary>失败补偿的间隔。</summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);

    private readonly IRepository<ScheduledJob, Guid> _jobRepository;
    private readonly IRepository<ScheduledJobRun, Guid> _runRepository;
    private readonly IGuidGenerator _guidGenerator;
    private readonly IClock _clock;
    private readonly ILogger<ScheduledJobRunner> _logger;

    public ScheduledJobRunner(
        IRepository<ScheduledJob, Guid> jobRepository,
        IRepository<ScheduledJobRun, Guid> runRepository,
        IGuidGenerator guidGenerator,
        IClock clock,
        ILogger<ScheduledJobRunner> logger)
    {
        _jobRepository = jobRepository;
        _runRepository = runRepository;
        _guidGenerator = guidGenerator;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// 只执行，不记账、不落库：执行器抛出的异常被转成失败结果返回，不向上传播。
    /// </summary>
    public async Task<ScheduledJobExecution> ExecuteAsync(
        IScheduledJobExecutor executor,
        CancellationToken cancellationToken = default)
    {
        // Start and end both come from IClock, so DurationMs matches the times stored on the run;
        // e.g. 10:00:00.000 to 10:00:01.250 gives 1250.
        var startTime = _clock.Now;
        string? error = null;
        string result;
        try
        {
            result = await executor.ExecuteAsync();
        }
        catch (Exception ex)
        {
            // Result is emptied and only the exception message is kept; the stack trace is not
            // recorded here.
            result = string.Empty;
            error = ex.Message;
        }

        return new ScheduledJobExecution(startTime, _clock.Now, result, error);
    }

    /// <summary>
    /// 把一次执行结果落成运行历史，并按结果更新任务聚合自带的调度记账：
    /// 成功 → 清零重试计数、记录结果；失败 → 累加重试计数，预算内且允许补偿时把
    /// 下次到期挪到 <see cref="RetryDelay"/> 之后（<paramref name="allowRetry"/> 传 false
    /// 表示本次由补偿任务发起、不能再挂一个补偿），否则按 Cron 表达式重算下一次到期时间。
    /// </summary>
    public async Task<bool> RecordAsync(
        ScheduledJob job,
        ScheduledJobExecution execution,
        ScheduledJobRunTrigger trigger,
        int attempt,
        bool allowRetry)
    {
        // Result is stored only on success and Error only on failure, each cut to 2000 characters.
        var run = new ScheduledJobRun(
            _guidGenerator.Create(),
            job.Id,
            job.JobKey,
            job.Name,
            trigger,
            attempt,
            execution.StartTime)
        {
            EndTime = execution.EndTime,
            DurationMs = execution.DurationMs,
            Success = execution.Success,
            Result = execution.Success ? Truncate(execution.Result, 2000) : null,
            Error = execution.Success ? null : Truncate(execution.Error, 2000)
        };

        // Accounting is applied to the in-memory job before either save, so the job object and the
        // return value reflect this run even if both writes below fail.
        ApplyAccounting(job, execution, _clock.Now, allowRetry);

        // The history row is written before the job update, and each write catches and logs its
        // own exception.
        await TryInsertRunAsync(run);
        await TryUpdateJobAsync(job);
        return execution.Success;
    }

    /// <summary>按一次执行结果更新任务聚合的调度记账字段（纯函数，便于单测）。</summary>
    public static void ApplyAccounting(ScheduledJob job, ScheduledJobExecution execution, DateTime now, bool allowRetry)
    {
        job.LastRunTime = now;
        job.RunCount += 1;
        job.LastRunFailed = !execution.Success;

        // The Cron time is set first as the default, and a failure within budget overwrites it
        // below; if the expression doesn't parse, NextRunTime becomes null.
        job.NextRunTime = NextCron(job, now);
        if (execution.Success)
        {
            job.RetryCount = 0;
            job.LastResult = Truncate(execution.Result, 1024);
            return;
        }

        job.RetryCount += 1;
        // 预算内才挂补偿：由补偿任务发起的这次失败不能再挂一个，否则就成了无限递归
        if (allowRetry && job.RetryCount <= job.MaxRetryCount)
        {
            // E.g. with MaxRetryCount 3, failures one to three in a row are retried 30 seconds
            // later, the fourth falls back to the Cron time, and the next success resets
            // RetryCount to 0.
            job.NextRunTime = now.Add(RetryDelay);
        }

        job.LastResult = Truncate(execution.Error, 1024);
    }

    /// <summary>按 Cron 算下一次到期时间；异常表达式返回 null（不再继续调度）。</summary>
    public static DateTime? NextCron(ScheduledJob job, DateTime now)
    {
        // The parse error text is discarded; only whether parsing succeeded matters here.
        return CronSchedule.TryParse(job.CronExpression, out var schedule, out _)
            ? schedule.GetNextOccurrence(now)
            : null;
    }

    /// <summary>
    /// 把更新后的任务聚合写回数据库。
    /// 并发冲突（其他实例抢先更新）和其他失败都只记日志，不中断主流程。
    /// </summary>
    public async Task TryUpdateJobAsync(ScheduledJob job)
    {
        try
        {
            await _jobRepository.UpdateAsync(job, autoSave: true);
        }
        catch (Volo.Abp.Data.AbpDbConcurrencyException ex)
        {
            // A concurrency conflict means another instance already updated this job, so it is
            // logged only at Debug level.
            _logger.LogDebug(ex, "任务记账更新被其他实例抢先（并发冲突，忽略）：{JobKey}", job.JobKey);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "任务记账更新失败（本轮跳过，不影响其他任务）：{JobKey}", job.JobKey);
        }
    }

    /// <summary>运行历史是附属记录；落库失败不应中断主流程。</summary>
    private async Task TryInsertRunAsync(ScheduledJobRun run)
    {
        try
        {
            await _runRepository.InsertAsync(run, autoSave: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "运行历史落库失败（忽略）：{JobKey} #{Attempt}", run.JobKey, run.Attempt);
        }
    }

    public static string Truncate(string? value, int maxLength)
    {
        // Null and empty both become an empty string, so LastResult is never null after
        // truncation.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // E.g. a 3000-character error with maxLength 2000 keeps its first 2000 characters.
        return value.Length <= maxLength ? value : value.Substring(0, maxLength);
    }
}
