/*
 * Runs one export job end to end. RunAsync loads the job with tenant filtering off, switches into
 * the job's own tenant, and claims it through TryMarkRunning, saving that claim before any work
 * starts. It then picks a provider by ProviderKey and a writer by Format, streams the provider's
 * rows through the writer into a uniquely named temp file, uploads the file under a tenant-scoped
 * blob key, and records success. Any exception in that stretch becomes MarkFailed plus a save.
 * Both paths notify the creator by inbox message and realtime push, and the temp file is removed
 * in finally.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Platform.Messaging;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Exporting;

/// <summary>
/// 导出任务执行器：认领任务 → 选数据源/编码器 → 流式写临时文件 → 上传 Blob
/// → 标记完成 → 站内信/实时推送；任一步骤失败收敛为任务失败（理由可诊断）。
/// 执行阶段的任何异常都被捕获并收敛到任务（ExportJob.MarkFailed），不向上传播，
/// 保证后台调度器稳定。
/// </summary>
public class ExportJobRunner : IExportJobRunner, ITransientDependency
{
    private readonly IRepository<ExportJob, Guid> _jobRepository;
    /// <summary>
    /// All registered providers and writers are injected, and one of each is chosen per job by
    /// matching ProviderKey or Format; if several match, the first one in the sequence wins.
    /// </summary>
    private readonly IEnumerable<IExportProvider> _providers;
    private readonly IEnumerable<IExportFileWriter> _writers;
    private readonly IExportFileStore _fileStore;
    private readonly IMessageDispatcher _messageDispatcher;
    private readonly IRealtimeNotifier _realtimeNotifier;
    private readonly ICurrentTenant _currentTenant;
    private readonly IDataFilter _dataFilter;
    private readonly IClock _clock;
    private readonly ILogger<ExportJobRunner> _logger;

    /// <summary>
    /// The same template code is used for the inbox message on both success and failure; the
    /// model's success flag tells them apart.
    /// </summary>
    private const string ExportCompletedTemplateCode = "Export.Completed";

    public ExportJobRunner(
        IRepository<ExportJob, Guid> jobRepository,
        IEnumerable<IExportProvider> providers,
        IEnumerable<IExportFileWriter> writers,
        IExportFileStore fileStore,
        IMessageDispatcher messageDispatcher,
        IRealtimeNotifier realtimeNotifier,
        ICurrentTenant currentTenant,
        IDataFilter dataFilter,
        IClock clock,
        ILogger<ExportJobRunner> logger)
    {
        _jobRepository = jobRepository;
        _providers = providers;
        _writers = writers;
        _fileStore = fileStore;
        _messageDispatcher = messageDispatcher;
        _realtimeNotifier = realtimeNotifier;
        _currentTenant = currentTenant;
        _dataFilter = dataFilter;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// 执行指定导出任务。返回 true 表示已处理（成功或失败），
    /// false 表示任务不存在或无法认领（已被禁用/非待执行）。
    /// </summary>
    public virtual async Task<bool> RunAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        // 跨租户读取 ExportJob 时关闭租户过滤；读到的 TenantId 用于 currentTenant.Change
        // 还原租户上下文。
        ExportJob? job;
        // Tenant filtering is off only around this lookup, so a host or tenant job is found by id
        // alone; the scope ends before any tenant-specific work begins.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            job = await _jobRepository.FindAsync(jobId, includeDetails: true, cancellationToken);
        }
        // An unknown id returns false without changing any state.
        if (job == null)
        {
            return false;
        }

        // 整个执行阶段用导出任务自身的租户上下文（Host / 某租户）还原 CurrentTenant，
        // 以便数据源查询与附件落库走正确的租户；using 结束时撤销，不会泄漏到调用方。
        using (_currentTenant.Change(job.TenantId))
        {
            // Claiming fails when the job is not in a runnable state, for example when an earlier
            // run already picked it up; the method then returns false and leaves the job
            // untouched. A successful claim is saved immediately, so the running state is
            // persisted before the long work begins.
            if (!job.TryMarkRunning(_clock.Now))
            {
                return false;
            }
            await _jobRepository.UpdateAsync(job, autoSave: true, cancellationToken);

            // The creator id is captured before the try block so that the success and failure
            // paths notify the same user.
            var creatorId = job.CreatorId;
            // The path stays null until one is built, which tells the finally block whether there
            // is anything to delete.
            string? tempFilePath = null;
            try
            {
                // 执行前再次确认数据源与编码器仍可用。
                var provider = _providers.FirstOrDefault(x => x.Key == job.ProviderKey)
                               ?? throw new BusinessException("RenraTia:020003")
                                   .WithData("ProviderKey", job.ProviderKey);
                // A missing provider or writer throws a BusinessException carrying the offending
                // key or format. The catch below turns it into a failed job whose reason is the
                // exception message.
                var writer = _writers.FirstOrDefault(x => x.Format == job.Format)
                             ?? throw new BusinessException("RenraTia:010001")
                                 .WithData("Format", job.Format.ToString());

                tempFilePath = CreateTempFilePath(job, writer.FileExtension);

                // The write finishes and its file stream is closed before the file is reopened
                // here for upload, so the size and the uploaded content are final.
                var (rowCount, fileSize, truncated) = await WriteFileAsync(
                    job, provider, writer, tempFilePath, cancellationToken);

                var displayFileName = BuildFileName(job, provider.Descriptor.DisplayName, writer.FileExtension);
                // The blob key is built only from the tenant and the job id, while the user-facing
                // display name is stored separately on the job.
                var blobName = BuildBlobName(job, writer.FileExtension);
                await using (var stream = File.OpenRead(tempFilePath))
                {
                    await _fileStore.SaveAsync(blobName, stream, cancellationToken);
                }

                // Truncated is true when the writer reports 200000 or more rows, and in that case
                // the note recording that limit is stored with the result.
                job.MarkSucceeded(displayFileName, writer.ContentType, blobName, fileSize, rowCount, _clock.Now,
                    truncated ? $"数据量超过 {200000} 行，已截断" : null);
                await _jobRepository.UpdateAsync(job, autoSave: true, cancellationToken);
                _logger.LogInformation("导出任务完成：{JobId}，数据源 {Provider}，{Rows} 行，{Size} 字节",
                    job.Id, job.ProviderKey, rowCount, fileSize);
                await NotifyAsync(job, creatorId, success: true, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "导出任务失败：{JobId}，数据源 {Provider}", job.Id, job.ProviderKey);
                // The exception message becomes the stored failure reason. CancellationToken.None
                // is used so that a cancelled run still saves its failure and still notifies the
                // creator.
                job.MarkFailed(ex.Message, _clock.Now);
                await _jobRepository.UpdateAsync(job, autoSave: true, CancellationToken.None);
                await NotifyAsync(job, creatorId, success: false, CancellationToken.None);
            }
            finally
            {
                // This runs on both paths, including a failure that happens before any temp path
                // was built.
                TryDeleteTempFile(tempFilePath);
            }

            // Returns true whenever the job was claimed, whether the run then succeeded or failed.
            return true;
        }
    }

    /// <summary>
    /// 串流拼接数据源与编码器：数据源异步读取行 → 编码器逐行写入临时文件流。
    /// </summary>
    private async Task<(int RowCount, long FileSize, bool Truncated)> WriteFileAsync(
        ExportJob job,
        IExportProvider provider,
        IExportFileWriter writer,
        string tempFilePath,
        CancellationToken cancellationToken)
    {
        // The filter and time range are copied from the job, and TenantId is passed explicitly
        // alongside the ambient tenant set in RunAsync.
        var request = new ExportRequest
        {
            FilterText = job.FilterText,
            StartTime = job.StartTime,
            EndTime = job.EndTime,
            TenantId = job.TenantId
        };

        var rows = provider.ReadAsync(request, cancellationToken);
        int rowCount;
        await using (var fileStream = new FileStream(
            tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
        {
            // The writer returns the count of rows it wrote. The stream is disposed before the
            // FileInfo below is read, so the length includes all flushed bytes.
            rowCount = await writer.WriteAsync(fileStream, rows, cancellationToken);
        }
        var fileInfo = new FileInfo(tempFilePath);
        // Worked example: a writer returning 200000 rows gives Truncated true, and one returning
        // 199999 gives false.
        return (rowCount, fileInfo.Length, rowCount >= 200000);
    }

    /// <summary>
    /// 通知发起人导出完成：站内信失败或实时推送失败均只记日志不影响任务结果
    /// （文件已生成、任务状态已落库）。
    /// </summary>
    private async Task NotifyAsync(ExportJob job, Guid? creatorId, bool success, CancellationToken cancellationToken)
    {
        // A job without a creator gets neither an inbox message nor a push.
        if (creatorId is null)
        {
            return;
        }

        // The realtime payload is built from the job after its final state was set; if
        // CompletedTime is unset, the current clock time is used instead.
        var notification = new RealtimeExportNotification
        {
            JobId = job.Id,
            ProviderName = job.ProviderName,
            FileName = job.FileName,
            RowCount = job.RowCount,
            IsSuccess = success,
            ErrorMessage = job.ErrorMessage,
            CompletedTime = job.CompletedTime ?? _clock.Now
        };

        // The inbox and realtime sends sit in separate try blocks, so a failure of the first does
        // not skip the second, and neither can change the saved job.
        try
        {
            // A missing file name shows as "-" and a missing error as an empty string; the row
            // count is passed as text.
            var model = new Dictionary<string, object>
            {
                ["providerName"] = job.ProviderName,
                ["fileName"] = job.FileName ?? "-",
                ["rowCount"] = job.RowCount.ToString(),
                ["success"] = success,
                ["errorMessage"] = job.ErrorMessage ?? string.Empty
            };

            await _messageDispatcher.SendAsync(new MessageSendRequest
            {
                TemplateCode = ExportCompletedTemplateCode,
                Receiver = creatorId.Value.ToString(),
                Model = model
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "导出完成站内信发送失败：{JobId}", job.Id);
        }

        try
        {
            await _realtimeNotifier.NotifyExportCompletedAsync(job.TenantId, creatorId.Value, notification);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "导出完成实时推送失败：{JobId}", job.Id);
        }
    }

    private static string CreateTempFilePath(ExportJob job, string extension)
    {
        var directory = Path.Combine(Path.GetTempPath(), "renratia-exports");
        Directory.CreateDirectory(directory);
        // The job id plus a fresh Guid keeps two runs of the same job from sharing a file.
        // CreateDirectory returns normally when the folder already exists.
        return Path.Combine(directory, $"{job.Id:N}-{Guid.NewGuid():N}{extension}");
    }

    private static void TryDeleteTempFile(string? path)
    {
        if (path is null)
        {
            return;
        }

        try
        {
            // Any deletion error is swallowed, so cleanup never replaces the job's recorded
            // outcome.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // 临时文件清理失败不影响任务结果。
        }
    }

    /// <summary>
    /// 对外文件名：去除非法字符，追加创建时间与扩展名（扩展名由 FileExtension 决定），
    /// 超长时保留末尾 256 个字符。
    /// </summary>
    private static string BuildFileName(ExportJob job, string displayName, string extension)
    {
        // Invalid file-name characters are dropped, not replaced. For example, a display name
        // "Report:1" with extension ".csv" gives "Report1-" plus the creation time as
        // yyyyMMddHHmmss, then ".csv".
        var safeBase = new string(displayName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        var baseName = $"{safeBase}-{job.CreationTime:yyyyMMddHHmmss}";
        var fileName = $"{baseName}{extension}";
        // When the name is over 256 characters, the last 256 are kept, so the timestamp and
        // extension survive and the start of the name is cut.
        return fileName.Length > 256 ? fileName[^256..] : fileName;
    }

    /// <summary>
    /// Blob 键：按租户隔离，使用导出任务自身的 TenantId（非 CurrentTenant）。
    /// </summary>
    private static string BuildBlobName(ExportJob job, string extension)
    {
        // Host jobs, which have a null TenantId, go under "host"; tenant jobs go under the tenant
        // Guid without dashes, giving keys shaped like "host/<job id>.csv".
        var tenantSegment = job.TenantId?.ToString("N") ?? "host";
        return $"{tenantSegment}/{job.Id:N}{extension}";
    }
}
