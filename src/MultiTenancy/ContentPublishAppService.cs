/*
 * Runs content pushes from the host side. PublishAsync takes one snapshot of the requested
 * textbook and subject scope and records a batch. It then syncs each tenant's Ready database in
 * name order, writing one result row per tenant, and finally saves the batch counters and status.
 * RetryAsync takes a new snapshot of a batch's stored scope for one tenant, appends a new result
 * row and recomputes the counters from each tenant's newest row. GetListAsync pages batches and
 * attaches their results. Every public method switches to the host tenant first, and any running
 * batch found stale is converged before new work goes ahead.
 */
using System.Linq.Dynamic.Core;
using RenraTia.Permissions;
using RenraTia.Platform.Sorting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.TenantManagement;
using Volo.Abp.Uow;

namespace RenraTia.MultiTenancy;

/// <summary>
/// Reading the history needs only the Default permission; PublishAsync and RetryAsync also demand
/// Manage.
/// </summary>
[Authorize(RenraTiaPermissions.ContentPublish.Default)]
public class ContentPublishAppService
    : RenraTiaAppService, IContentPublishAppService
{
    /// <summary>
    /// Takes catalog snapshots and pushes one snapshot into a single tenant's database; both write
    /// paths rely on it.
    /// </summary>
    private readonly ITenantContentSynchronizer _synchronizer;
    private readonly IRepository<ContentPublishRecord, Guid> _recordRepository;
    private readonly IRepository<TenantContentPublishResult, Guid> _resultRepository;
    private readonly IRepository<TenantDatabase, Guid> _databaseRepository;
    private readonly ITenantRepository _tenantRepository;
    /// <summary>
    /// Used only to switch to the host scope (null tenant) for the body of each public method.
    /// </summary>
    private readonly Volo.Abp.MultiTenancy.ICurrentTenant _currentTenant;

    public ContentPublishAppService(
        ITenantContentSynchronizer synchronizer,
        IRepository<ContentPublishRecord, Guid> recordRepository,
        IRepository<TenantContentPublishResult, Guid> resultRepository,
        IRepository<TenantDatabase, Guid> databaseRepository,
        ITenantRepository tenantRepository,
        Volo.Abp.MultiTenancy.ICurrentTenant currentTenant)
    {
        _synchronizer = synchronizer;
        _recordRepository = recordRepository;
        _resultRepository = resultRepository;
        _databaseRepository = databaseRepository;
        _tenantRepository = tenantRepository;
        _currentTenant = currentTenant;
    }

    /// <summary>
    /// The unit of work is non-transactional and every write uses autoSave, so the batch record and
    /// each tenant result are saved as soon as they are written. Progress stays visible, and a
    /// crash mid-loop leaves rows that ConvergeStaleBatchAsync can later close.
    /// </summary>
    [Authorize(RenraTiaPermissions.ContentPublish.Manage)]
    [UnitOfWork(false)]
    public virtual async Task<ContentPublishRecordDto> PublishAsync(
        PublishContentInput input,
        CancellationToken cancellationToken = default)
    {
        Check.NotNull(input, nameof(input));

        // 记录、租户独立库状态与目录主库全是主机侧的库：切到主机侧统一发起推送。
        using (_currentTenant.Change(null))
        {
            // Only one batch may run at a time; all Running batches are read to enforce that.
            var runningBatches = await _recordRepository.GetListAsync(
                x => x.Status == ContentPublishStatus.Running, cancellationToken: cancellationToken);
            if (runningBatches.Count > 0)
            {
                // 超时未收尾的僵尸批次先收敛，再判定是否仍有进行中的批次
                var now = Clock.Now;
                // Stale batches are closed out in place, so a push left behind by an exited
                // process cannot block publishing forever.
                foreach (var stale in runningBatches.Where(x => x.IsStaleRunning(now)))
                {
                    await ConvergeStaleBatchAsync(stale, now, cancellationToken);
                    Logger.LogWarning(
                        "推送批次 {BatchNo} 自 {StartedAt} 起一直处于进行中（超过 {Minutes} 分钟），已自动收敛为未全覆盖并放行后续推送。",
                        stale.BatchNo,
                        stale.StartedAt,
                        ContentPublishRecord.StaleAfterMinutes);
                }

                // Filters the same in-memory entities again, so batches that convergence moved off
                // Running drop out; any that remain are live and block this push.
                runningBatches = runningBatches
                    .Where(x => x.Status == ContentPublishStatus.Running)
                    .ToList();
                if (runningBatches.Count > 0)
                {
                    // Reports the first blocking batch's number; nothing has been written for this
                    // push yet.
                    throw new BusinessException("RenraTia:040032")
                        .WithData("BatchNo", runningBatches[0].BatchNo);
                }
            }

            // The All scope ignores ScopeValue entirely; other scopes must carry a valid ID list
            // or NormalizeScopeValue throws.
            var scopeValue = input.ScopeType == ContentPublishScopeType.All
                ? null
                : NormalizeScopeValue(input.ScopeValue);

            // The snapshot is taken once and reused for every tenant, so all tenants in a batch
            // receive the same content, and the batch stores which textbook and subject IDs it
            // touched.
            var snapshot = await _synchronizer.TakeSnapshotAsync(input.ScopeType, scopeValue, cancellationToken);

            var tenants = await _tenantRepository.GetListAsync(includeDetails: false, cancellationToken: cancellationToken);

            // Total counts every tenant, including ones later skipped, so Succeeded plus Failed
            // can be below Total.
            var running = new ContentPublishRecord(
                GuidGenerator.Create(),
                GenerateBatchNo(),
                Clock.Now,
                input.ScopeType,
                scopeValue,
                tenants.Count,
                snapshot.TextbookIds,
                snapshot.SubjectIds);
            // Saved before the loop so the batch shows as Running, and is seen by the
            // one-at-a-time check, while tenants are processed.
            await _recordRepository.InsertAsync(running, autoSave: true, cancellationToken: cancellationToken);

            var succeeded = 0;
            var failed = 0;

            // Ordering by name makes the push order and the order of result rows predictable.
            foreach (var tenant in tenants.OrderBy(x => x.Name))
            {
                var database = await _databaseRepository.FindAsync(
                    x => x.TenantId == tenant.Id, cancellationToken: cancellationToken);

                // Tenants with no database, or with a database in any status other than Ready, get
                // a Skipped row with zero duration and are counted in neither Succeeded nor
                // Failed.
                if (database is null
                    || database.Status != TenantDatabaseStatus.Ready)
                {
                    var reason = database is null
                        ? $"租户 {tenant.Name} 未配置独立库，跳过。"
                        : $"租户 {tenant.Name} 的独立库状态为 {database.Status}（仅 Ready 参与推送），跳过。";
                    var skipped = new TenantContentPublishResult(
                        GuidGenerator.Create(),
                        running.Id,
                        tenant.Id,
                        tenant.Name)
                        .MarkSkipped(0, reason);
                    await _resultRepository.InsertAsync(skipped, autoSave: true, cancellationToken: cancellationToken);
                    continue;
                }

                var result = new TenantContentPublishResult(
                    GuidGenerator.Create(),
                    running.Id,
                    tenant.Id,
                    tenant.Name);
                // Inserted before syncing so an interrupted push still leaves this tenant's row;
                // convergence later fails rows that are still Pending.
                await _resultRepository.InsertAsync(result, autoSave: true, cancellationToken: cancellationToken);

                try
                {
                    var syncResult = await _synchronizer.SyncAsync(tenant.Id, snapshot, cancellationToken);
                    if (syncResult.Success)
                    {
                        result.MarkSucceeded(
                            syncResult.DurationMs,
                            syncResult.ContentVersion,
                            syncResult.ErrorStep,
                            syncResult.ErrorMessage);
                        succeeded++;
                    }
                    else
                    {
                        // A failure reported without a step is recorded under the Connection step.
                        result.MarkFailed(
                            syncResult.DurationMs,
                            syncResult.ErrorStep ?? "Connection",
                            syncResult.ErrorMessage);
                        failed++;
                    }
                }
                catch (Exception ex)
                {
                    // 单个租户的异常不得把整批推送打挂，计入失败后继续下一个租户
                    Logger.LogError(ex, "租户 {TenantId} 推送时发生未预期异常，已计入失败。", tenant.Id);
                    // The exception path stores zero duration and an empty step, unlike a reported
                    // failure, whose step defaults to Connection.
                    result.MarkFailed(0, string.Empty, ex.Message);
                    failed++;
                }

                // Each tenant's final state is saved before moving on to the next tenant.
                await _resultRepository.UpdateAsync(result, autoSave: true, cancellationToken: cancellationToken);
            }

            running.UpdateCounters(tenants.Count, succeeded, failed);
            // ResolveStatus works from the counters just set, so UpdateCounters must come first.
            running.MarkFinished(running.ResolveStatus(), Clock.Now);
            await _recordRepository.UpdateAsync(running, autoSave: true, cancellationToken: cancellationToken);

            return await MapToDtoAsync(running, cancellationToken);
        }
    }

    /// <summary>
    /// The retried tenant gets a fresh snapshot of the batch's stored scope, so it can receive
    /// newer content than the tenants pushed in the original run.
    /// </summary>
    [Authorize(RenraTiaPermissions.ContentPublish.Manage)]
    [UnitOfWork(false)]
    public virtual async Task<TenantContentPublishResultDto> RetryAsync(
        Guid recordId,
        Guid tenantId,
        CancellationToken cancellationToken = default)
    {
        // 重试同样在主机侧读取批次，使用批次记录的 Scope 重新取快照并推送到对应租户
        using (_currentTenant.Change(null))
        {
            var record = await _recordRepository.FindAsync(recordId, includeDetails: true, cancellationToken: cancellationToken)
                         ?? throw new BusinessException("RenraTia:040033")
                             .WithData("RecordId", recordId);

            // A live Running batch blocks a retry with the same error as a second publish; a stale
            // one is converged first so the retry can go ahead.
            if (record.Status == ContentPublishStatus.Running)
            {
                if (!record.IsStaleRunning(Clock.Now))
                {
                    throw new BusinessException("RenraTia:040032")
                        .WithData("BatchNo", record.BatchNo);
                }

                await ConvergeStaleBatchAsync(record, Clock.Now, cancellationToken);
                Logger.LogWarning(
                    "重试前发现批次 {BatchNo} 是僵尸批次（超过 {Minutes} 分钟未收尾），已自动收敛为未全覆盖后继续重试。",
                    record.BatchNo,
                    ContentPublishRecord.StaleAfterMinutes);
            }

            // A missing tenant and a tenant with no result in this batch both raise the same
            // error, keyed by the record ID.
            var tenant = await _tenantRepository.FindAsync(tenantId, includeDetails: true, cancellationToken: cancellationToken)
                         ?? throw new BusinessException("RenraTia:040033")
                             .WithData("RecordId", recordId);

            // 重试只针对该批次中已有结果的租户
            if (!await _resultRepository.AnyAsync(
                    x => x.RecordId == recordId && x.TenantId == tenantId, cancellationToken))
            {
                throw new BusinessException("RenraTia:040033")
                    .WithData("RecordId", recordId);
            }

            var snapshot = await _synchronizer.TakeSnapshotAsync(record.ScopeType, record.ScopeValue, cancellationToken);

            // A retry appends a new result row instead of overwriting the old one, so the earlier
            // attempt stays in the history.
            var result = new TenantContentPublishResult(
                GuidGenerator.Create(),
                record.Id,
                tenant.Id,
                tenant.Name);
            await _resultRepository.InsertAsync(result, autoSave: true, cancellationToken: cancellationToken);

            try
            {
                var syncResult = await _synchronizer.SyncAsync(tenant.Id, snapshot, cancellationToken);
                if (syncResult.Success)
                {
                    result.MarkSucceeded(
                        syncResult.DurationMs,
                        syncResult.ContentVersion,
                        syncResult.ErrorStep,
                        syncResult.ErrorMessage);
                }
                else
                {
                    result.MarkFailed(
                        syncResult.DurationMs,
                        syncResult.ErrorStep ?? "Connection",
                        syncResult.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "租户 {TenantId} 重试批次 {BatchNo} 时发生未预期异常。", tenant.Id, record.BatchNo);
                result.MarkFailed(0, string.Empty, ex.Message);
            }

            await _resultRepository.UpdateAsync(result, autoSave: true, cancellationToken: cancellationToken);

            // 按租户取最近一条结果回写批次计数
            var allResults = await _resultRepository.GetListAsync(x => x.RecordId == record.Id, cancellationToken: cancellationToken);
            // Only each tenant's newest row counts. Example: tenant A has a Failed row then a
            // Succeeded row, tenant B has one Succeeded row and tenant C one Skipped row; the
            // latest rows give Succeeded 2 and Failed 0, while Total stays at 3 as set when
            // publishing.
            var latestResults = allResults
                .GroupBy(x => x.TenantId)
                .Select(g => g.OrderByDescending(x => x.CreationTime).First())
                .ToList();
            record.UpdateCounters(
                record.Total,
                latestResults.Count(x => x.Status == TenantPublishResultStatus.Succeeded),
                latestResults.Count(x => x.Status == TenantPublishResultStatus.Failed));
            // A retry can change the batch's final status, and it moves FinishedAt to now.
            record.MarkFinished(record.ResolveStatus(), Clock.Now);
            await _recordRepository.UpdateAsync(record, autoSave: true, cancellationToken: cancellationToken);

            // Returns only the new result row, not the whole batch.
            return MapToDto(result);
        }
    }

    /// <summary>
    /// Batches are listed from the host side whatever the caller's tenant is.
    /// </summary>
    public virtual async Task<PagedResultDto<ContentPublishRecordDto>> GetListAsync(
        GetContentPublishRecordsInput input,
        CancellationToken cancellationToken = default)
    {
        using (_currentTenant.Change(null))
        {
            // ListSorting.Resolve maps the requested sort against ContentPublishRecord; when it
            // returns null, the list falls back to newest StartedAt first.
            var sorting = ListSorting.Resolve(
                typeof(ContentPublishRecord),
                input.Sorting) ?? nameof(ContentPublishRecord.StartedAt) + " desc";

            var queryable = await _recordRepository.GetQueryableAsync();
            if (!string.IsNullOrWhiteSpace(input.FilterText))
            {
                // A prefix match, so the leading timestamp digits of a batch number select every
                // batch started in that period.
                queryable = queryable.Where(x => x.BatchNo.StartsWith(input.FilterText!));
            }

            if (input.Status.HasValue)
            {
                queryable = queryable.Where(x => x.Status == input.Status.Value);
            }

            // Counted after filtering but before paging, which gives the pager its total.
            var totalCount = queryable.Count();
            // This OrderBy takes a string and is the dynamic ordering from
            // System.Linq.Dynamic.Core.
            var records = queryable
                .OrderBy(sorting)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount)
                .ToList();

            // 每条记录携带各租户结果，用于展开查看与定向重试。
            var recordIds = records.Select(x => x.Id).ToList();
            // One query fetches the results for the whole page, which are then split per record in
            // memory; an empty page gives an empty ID list and no results.
            var results = await _resultRepository.GetListAsync(x => recordIds.Contains(x.RecordId), cancellationToken: cancellationToken);
            // Results are ordered by CreationTime, so a retry row appears after the attempts
            // before it.
            var items = records
                .Select(record => MapToDto(
                    record,
                    results
                        .Where(x => x.RecordId == record.Id)
                        .OrderBy(x => x.CreationTime)
                        .ToList()))
                .ToList();

            return new PagedResultDto<ContentPublishRecordDto>(totalCount, items);
        }
    }

    /// <summary>
    /// Validates and compacts an ID list. For example, " 3, ,12 " splits into "3" and "12" and
    /// returns "3,12", while "3,x" throws with ScopeValue "x". Null, blank or comma-only input
    /// throws, and so does a result over 2000 characters. Parts are only checked for parsing and
    /// keep their trimmed text, so "007" stays "007".
    /// </summary>
    private static string NormalizeScopeValue(string? scopeValue)
    {
        // 逗号分隔的整数 ID 列表
        var parts = (scopeValue ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            if (!int.TryParse(part, out _))
            {
                throw new BusinessException("RenraTia:040034")
                    .WithData("ScopeValue", part);
            }
        }

        var normalized = string.Join(",", parts);
        if (normalized.Length == 0)
        {
            throw new BusinessException("RenraTia:040034");
        }

        if (normalized.Length > 2000)
        {
            throw new BusinessException("RenraTia:040034");
        }

        return normalized;
    }

    /// <summary>
    /// Marks the record stale, then fails every result in it that is still Pending, with zero
    /// duration and an empty step, so no tenant row is left open; callers log after it returns.
    /// </summary>
    private async Task ConvergeStaleBatchAsync(
        ContentPublishRecord record, DateTime now, CancellationToken cancellationToken)
    {
        record.MarkStale(now);
        await _recordRepository.UpdateAsync(record, autoSave: true, cancellationToken: cancellationToken);

        var pendingResults = await _resultRepository.GetListAsync(
            x => x.RecordId == record.Id && x.Status == TenantPublishResultStatus.Pending,
            cancellationToken: cancellationToken);
        foreach (var pending in pendingResults)
        {
            pending.MarkFailed(0, string.Empty, "批次超时未完成（推送进程可能已退出），已自动收敛；如需最新内容请重新发起推送。");
            await _resultRepository.UpdateAsync(pending, autoSave: true, cancellationToken: cancellationToken);
        }
    }

    /// <summary>
    /// The four-digit suffix is zero-padded, so 42 becomes 0042 and batch numbers have a fixed
    /// length.
    /// </summary>
    private string GenerateBatchNo()
    {
        // yyyyMMddHHmmss-随机四位数，降低同一秒内连续批次冲突概率
        return $"{Clock.Now:yyyyMMddHHmmss}-{Random.Shared.Next(0, 10000):D4}";
    }

    /// <summary>
    /// Used after publishing to return the batch with all its results, oldest first.
    /// </summary>
    private async Task<ContentPublishRecordDto> MapToDtoAsync(ContentPublishRecord record, CancellationToken cancellationToken)
    {
        var results = await _resultRepository.GetListAsync(x => x.RecordId == record.Id, cancellationToken: cancellationToken);
        return MapToDto(record, results.OrderBy(x => x.CreationTime).ToList());
    }

    /// <summary>
    /// Null ID arrays and a null result list become empty collections, so these fields of the
    /// returned object are never null.
    /// </summary>
    private static ContentPublishRecordDto MapToDto(
        ContentPublishRecord record,
        IReadOnlyCollection<TenantContentPublishResult>? results = null)
    {
        return new ContentPublishRecordDto
        {
            Id = record.Id,
            BatchNo = record.BatchNo,
            ScopeType = record.ScopeType,
            ScopeValue = record.ScopeValue,
            Status = record.Status,
            StartedAt = record.StartedAt,
            FinishedAt = record.FinishedAt,
            Total = record.Total,
            Succeeded = record.Succeeded,
            Failed = record.Failed,
            AffectedTextbookIds = record.AffectedTextbookIds ?? Array.Empty<int>(),
            AffectedSubjectIds = record.AffectedSubjectIds ?? Array.Empty<int>(),
            Results = (results ?? Array.Empty<TenantContentPublishResult>()).Select(MapToDto).ToList()
        };
    }

    /// <summary>
    /// Copies one result row field for field; CreationTime is kept so the order of attempts can be
    /// seen.
    /// </summary>
    private static TenantContentPublishResultDto MapToDto(TenantContentPublishResult result)
    {
        return new TenantContentPublishResultDto
        {
            Id = result.Id,
            RecordId = result.RecordId,
            TenantId = result.TenantId,
            TenantNameSnapshot = result.TenantNameSnapshot,
            Status = result.Status,
            ErrorStep = result.ErrorStep,
            ErrorMessage = result.ErrorMessage,
            DurationMs = result.DurationMs,
            ContentVersion = result.ContentVersion,
            CreationTime = result.CreationTime
        };
    }
}
