/*
 * Deletes stored export files whose retention has run out and marks their job records expired. One
 * unit of work spans the whole run. Succeeded jobs with ExpiresAt at or before now are read across
 * all tenants, oldest first, up to 200. Each job is handled in its own tenant scope, and all
 * record updates are committed together at the end. Per-job errors are counted and logged without
 * stopping the batch.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Platform.Exporting;
using Microsoft.Extensions.Logging;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Platform;

/// <summary>
/// 导出文件清理执行器：删除超过保留期的导出文件，
/// 任务记录保留（标记为已过期），避免文件堆积占用存储。
/// </summary>
[ExposeServices(typeof(IScheduledJobExecutor))]
public class ExportJobCleanupJobExecutor : IScheduledJobExecutor, ITransientDependency
{
    private const int MaxBatch = 200;

    private readonly IRepository<ExportJob, Guid> _jobRepository;
    private readonly IExportFileStore _fileStore;
    private readonly IDataFilter _dataFilter;
    private readonly IAsyncQueryableExecuter _asyncExecuter;
    private readonly ICurrentTenant _currentTenant;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IClock _clock;
    private readonly ILogger<ExportJobCleanupJobExecutor> _logger;

    public ExportJobCleanupJobExecutor(
        IRepository<ExportJob, Guid> jobRepository,
        IExportFileStore fileStore,
        IDataFilter dataFilter,
        IAsyncQueryableExecuter asyncExecuter,
        ICurrentTenant currentTenant,
        IUnitOfWorkManager unitOfWorkManager,
        IClock clock,
        ILogger<ExportJobCleanupJobExecutor> logger)
    {
        _jobRepository = jobRepository;
        _fileStore = fileStore;
        _dataFilter = dataFilter;
        _asyncExecuter = asyncExecuter;
        _currentTenant = currentTenant;
        _unitOfWorkManager = unitOfWorkManager;
        _clock = clock;
        _logger = logger;
    }

    public string Key => "export-job-cleanup";

    public string DisplayName => "导出文件清理";

    public string Description =>
        "删除超过保留期的导出文件（默认 7 天），任务记录保留并标记为已过期。";

    public async Task<string> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        // 清理属系统维护，需跨租户扫描已过期任务；按任务所属租户切换后逐个清理文件与记录。
        using var uow = _unitOfWorkManager.Begin(requiresNew: true);
        var now = _clock.Now;
        List<ExportJob> expired;
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var queryable = await _jobRepository.GetQueryableAsync();
            expired = await _asyncExecuter.ToListAsync(
                queryable
                    .Where(x => x.Status == ExportJobStatus.Succeeded && x.ExpiresAt <= now)
                    .OrderBy(x => x.ExpiresAt)
                    .Take(MaxBatch),
                cancellationToken);
        }

        if (expired.Count == 0)
        {
            // When nothing has expired, the method returns before committing. No changes were
            // made, so disposing the unit of work loses nothing.
            return "没有过期的导出文件";
        }

        var deleted = 0;
        var failed = 0;
        foreach (var job in expired)
        {
            using (_currentTenant.Change(job.TenantId))
            {
                try
                {
                    // A job with no blob name, or whose file is already gone, deletes nothing and
                    // isn't counted in deleted. It is still marked expired and saved.
                    if (!string.IsNullOrEmpty(job.BlobName)
                        && await _fileStore.ExistsAsync(job.BlobName, cancellationToken))
                    {
                        await _fileStore.DeleteAsync(job.BlobName, cancellationToken);
                        deleted++;
                    }

                    job.MarkExpired();
                    await _jobRepository.UpdateAsync(job, true, cancellationToken);
                }
                catch (Exception ex)
                {
                    failed++;
                    _logger.LogWarning(ex, "清理导出文件失败：{JobId}，Blob {Blob}", job.Id, job.BlobName);
                }
            }
        }

        await uow.CompleteAsync(cancellationToken);
        var message = $"清理过期导出任务 {expired.Count} 个，删除文件 {deleted} 个";
        // The failure count is appended only when it is nonzero. For example, 5 expired jobs with
        // 4 files deleted and 1 failure give the base message followed by the failure count of 1.
        return failed > 0 ? $"{message}，失败 {failed} 个" : message;
    }
}
