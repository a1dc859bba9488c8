/*
 * Every five seconds, takes a distributed lock so that only one host instance schedules at a time.
 * It then lists the ids of the three oldest Queued export jobs across all tenants in its own unit
 * of work, and runs each one through IExportJobRunner in a fresh unit of work. The runner handles
 * tenant switching and failure recording; this loop only logs exceptions that escape it, so one
 * job cannot stop the rest of the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Data;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace RenraTia.Platform.Exporting;

/// <summary>
/// 导出任务轮询器（宿主端，5 秒扫描一次）：
/// 取出最早的至多 3 个待执行任务逐个执行，避免单次调度长时间占用线程。
/// </summary>
public class ExportJobWorker : AsyncPeriodicBackgroundWorkerBase
{
    /// <summary>分布式锁键：多实例宿主只让一个副本执行调度，避免任务重复执行。</summary>
    private const string WorkerLockKey = "RenraTia_ExportJob_Worker";

    public ExportJobWorker(
        AbpAsyncTimer timer,
        IServiceScopeFactory serviceScopeFactory)
        : base(timer, serviceScopeFactory)
    {
        // The period is in milliseconds, so the scan runs every five seconds.
        Timer.Period = 5000;
    }

    protected override async Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext)
    {
        var jobRepository = workerContext.ServiceProvider.GetRequiredService<IRepository<ExportJob, Guid>>();
        var runner = workerContext.ServiceProvider.GetRequiredService<IExportJobRunner>();
        var distributedLock = workerContext.ServiceProvider.GetRequiredService<IAbpDistributedLock>();
        var unitOfWorkManager = workerContext.ServiceProvider.GetRequiredService<IUnitOfWorkManager>();
        var dataFilter = workerContext.ServiceProvider.GetRequiredService<IDataFilter>();
        var asyncExecuter = workerContext.ServiceProvider.GetRequiredService<IAsyncQueryableExecuter>();
        var logger = workerContext.ServiceProvider.GetRequiredService<ILogger<ExportJobWorker>>();

        // Waits up to five minutes to acquire the lock and returns if it is not obtained. The
        // handle is disposed at the end of the method, so the lock covers both the scan and every
        // run.
        await using var lockHandle = await distributedLock.TryAcquireAsync(
            WorkerLockKey,
            TimeSpan.FromMinutes(5));
        if (lockHandle is null)
        {
            // 已有实例在执行调度
            return;
        }

        // 跨租户扫描：关闭租户过滤，保证 Host 与各租户的导出任务都被调度。
        List<Guid> pendingIds;
        using (var scanUow = unitOfWorkManager.Begin(requiresNew: true))
        {
            using (dataFilter.Disable<IMultiTenant>())
            {
                var queryable = await jobRepository.GetQueryableAsync();
                // Only ids are loaded here; each runner call reloads its own job, and a job that
                // is no longer Queued by then is refused by the runner's claim.
                pendingIds = await asyncExecuter.ToListAsync(queryable
                    .Where(x => x.Status == ExportJobStatus.Queued)
                    .OrderBy(x => x.CreationTime)
                    .Take(3)
                    .Select(x => x.Id), cancellationToken: default);
            }

            await scanUow.CompleteAsync();
        }

        if (pendingIds.Count == 0)
        {
            return;
        }

        foreach (var jobId in pendingIds)
        {
            try
            {
                // Each job gets its own unit of work so one job's saves stay apart from the next.
                // CompleteAsync is skipped when RunAsync throws.
                using var jobUow = unitOfWorkManager.Begin(requiresNew: true);
                // 执行器按任务自身的 TenantId 切换租户上下文执行。
                await runner.RunAsync(jobId);
                await jobUow.CompleteAsync();
            }
            catch (Exception ex)
            {
                // 执行器已自行将任务收敛为失败，这里只记录未预期异常。
                logger.LogError(ex, "导出任务执行异常：{JobId}", jobId);
            }
        }
    }
}
