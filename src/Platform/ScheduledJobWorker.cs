/*
 * Runs a periodic pass over enabled jobs inside a fresh unit of work, first pruning old history at
 * most once per calendar date. Each job is handled in one of three ways. A job without a
 * NextRunTime only gets one computed. A job that is not yet due is skipped. A due job whose JobKey
 * lock can be taken without waiting is executed and recorded as Scheduled. Exceptions are caught
 * per job, and the job is marked failed and rescheduled, so one bad job does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Platform.Ai;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Threading;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Platform;

/// <summary>
/// 定时任务调度 Worker：每 30 秒轮询一次。
/// 使用分布式锁防止多实例并发执行同一任务。
/// </summary>
public class ScheduledJobWorker : AsyncPeriodicBackgroundWorkerBase
{
    public ScheduledJobWorker(
        AbpAsyncTimer timer,
        IServiceScopeFactory serviceScopeFactory)
        : base(timer, serviceScopeFactory)
    {
        // Period is in milliseconds, so 30 * 1000 gives 30 seconds. A due job can therefore start
        // up to about 30 seconds after its NextRunTime.
        Timer.Period = 30 * 1000;
    }

    /// <summary>
    /// Both this worker and RunNowAsync build lock names here, so the names always match.
    /// </summary>
    public static string GetJobLockKey(string jobKey) => $"RenraTia:ScheduledJob:{jobKey}";

    /// <summary>每日清理一次过期运行历史 / AI 调用记录（保留近 30 天 / 90 天）。</summary>
    private static DateTime? _lastCleanupDate;

    protected override async Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext)
    {
        var services = workerContext.ServiceProvider;
        var jobRepository = services.GetRequiredService<IRepository<ScheduledJob, Guid>>();
        var runner = services.GetRequiredService<IScheduledJobRunner>();
        var executors = services.GetServices<IScheduledJobExecutor>().ToList();
        var distributedLock = services.GetRequiredService<IAbpDistributedLock>();
        var uowManager = services.GetRequiredService<IUnitOfWorkManager>();
        var clock = services.GetRequiredService<IClock>();
        var logger = services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ScheduledJobWorker>>();

        // Cleanup and every job share this unit of work, which is committed only at CompleteAsync.
        using var uow = uowManager.Begin(requiresNew: true);

        // One timestamp serves the whole pass. Due checks compare against the start of the tick,
        // even if earlier jobs run long.
        var now = clock.Now;

        // 每天只做一次清理（历史无限增长会拖慢列表查询）
        await CleanupRunsAsync(services, now, logger);

        var enabledJobs = await jobRepository.GetListAsync(x => x.IsEnabled);

        foreach (var job in enabledJobs)
        {
            await ProcessJobAsync(job, now, executors, runner, distributedLock, logger);
        }

        await uow.CompleteAsync();
    }

    private static async Task CleanupRunsAsync(IServiceProvider services, DateTime now, Microsoft.Extensions.Logging.ILogger logger)
    {
        // The field starts null, so the first pass after process start always cleans. Being
        // static, it is shared per process, not across processes.
        if (_lastCleanupDate.HasValue && _lastCleanupDate.Value == now.Date)
        {
            return;
        }
        // The date is marked before the deletes, so a failed cleanup is not retried until the date
        // changes.
        _lastCleanupDate = now.Date;
        try
        {
            var runRepository = services.GetRequiredService<IRepository<ScheduledJobRun, Guid>>();
            var aiRepository = services.GetRequiredService<IRepository<AiInvocation, Guid>>();
            // Both cutoffs count from today's midnight: run history older than 30 days and AI-call
            // records older than 90 days are deleted.
            await runRepository.DeleteAsync(x => x.StartTime < now.Date.AddDays(-30));
            await aiRepository.DeleteAsync(x => x.CreationTime < now.Date.AddDays(-90));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "运行历史清理失败（明天再试）");
        }
    }

    private static async Task ProcessJobAsync(
        ScheduledJob job,
        DateTime now,
        List<IScheduledJobExecutor> executors,
        IScheduledJobRunner runner,
        IAbpDistributedLock distributedLock,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        try
        {
            // 首次计算执行时间
            if (job.NextRunTime == null)
            {
                // A job seen for the first time is scheduled but not run. If NextCron returns
                // null, the job comes back to this branch on every tick.
                job.NextRunTime = ScheduledJobRunner.NextCron(job, now);
                await runner.TryUpdateJobAsync(job);
                return;
            }

            if (job.NextRunTime > now)
            {
                return;
            }

            // A missing executor is recorded on the job but does not add a run-history row.
            var executor = executors.FirstOrDefault(x => x.Key == job.JobKey);
            if (executor == null)
            {
                logger.LogWarning("定时任务 {Job} 未找到执行器 {Key}", job.Name, job.JobKey);
                job.LastResult = $"ExecutorNotFound: {job.JobKey}";
                job.LastRunFailed = true;
                job.LastRunTime = now;
                job.NextRunTime = ScheduledJobRunner.NextCron(job, now);
                await runner.TryUpdateJobAsync(job);
                return;
            }

            // 分布式锁（不阻塞等待，拿不到表示其他实例正在执行）
            await using var lockHandle = await distributedLock.TryAcquireAsync(GetJobLockKey(job.JobKey), TimeSpan.Zero);
            // A null handle means another process or a manual run holds the key. NextRunTime is
            // left unchanged, so the job is tried again on the next tick.
            if (lockHandle == null)
            {
                logger.LogDebug("定时任务 {Job} 正在被其他实例执行，本轮跳过", job.Name);
                return;
            }

            // For example, a RetryCount of 2 is recorded as attempt 3.
            var attempt = job.RetryCount + 1;
            var execution = await runner.ExecuteAsync(executor);
            await runner.RecordAsync(job, execution, ScheduledJobRunTrigger.Scheduled, attempt, allowRetry: true);
        }
        catch (Exception ex)
        {
            // The job is rescheduled from now rather than left due, so a failing job is not
            // retried on every tick. The message is cut to 1024 characters.
            logger.LogError(ex, "定时任务 {Job} 调度失败", job.Name);
            job.LastRunFailed = true;
            job.LastResult = ScheduledJobRunner.Truncate(ex.Message, 1024);
            job.LastRunTime = now;
            job.NextRunTime = ScheduledJobRunner.NextCron(job, now);
            await runner.TryUpdateJobAsync(job);
        }
    }
}
