/*
 * Scheduled job that probes every non-retired tenant database and records a health snapshot on
 * each row, never changing tenant or domain status. It runs under the host context and reads the
 * target ids in one short unit of work. It then handles each database in turn: a probe, followed
 * by a separate unit of work that rereads the row and writes the result. Probe and write failures
 * are logged and counted per row, so one bad database never aborts the run, and a summary string
 * with the counts is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Platform;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.MultiTenancy;

/// <summary>
/// 租户库健康巡检的系统作业（JobKey tenant-database-health）：逐库探测租户独立库连通性，
/// 把结果写入健康快照。只探测、只记状态，绝不修改租户/域名状态。
/// </summary>
[ExposeServices(typeof(IScheduledJobExecutor))]
public class TenantDatabaseHealthJobExecutor : IScheduledJobExecutor, ITransientDependency
{
    /// 探测结果没带 Error 时写入健康快照的兜底文案。
    private const string DefaultProbeErrorMessage = "探测失败";

    private readonly IRepository<TenantDatabase, Guid> _databaseRepository;
    private readonly ITenantDatabaseProvisioner _provisioner;
    private readonly ICurrentTenant _currentTenant;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IClock _clock;
    private readonly ILogger<TenantDatabaseHealthJobExecutor> _logger;

    public TenantDatabaseHealthJobExecutor(
        IRepository<TenantDatabase, Guid> databaseRepository,
        ITenantDatabaseProvisioner provisioner,
        ICurrentTenant currentTenant,
        IUnitOfWorkManager unitOfWorkManager,
        IClock clock,
        ILogger<TenantDatabaseHealthJobExecutor> logger)
    {
        _databaseRepository = databaseRepository;
        _provisioner = provisioner;
        _currentTenant = currentTenant;
        _unitOfWorkManager = unitOfWorkManager;
        _clock = clock;
        _logger = logger;
    }

    public string Key => "tenant-database-health";

    public string DisplayName => "租户库健康巡检";

    public string Description =>
        "逐库探测租户独立库连通性，落健康快照；失败只标记该库，不改开通状态。可重复执行（幂等）。";

    public async Task<string> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        // 这是跨全体租户的宿主维度作业，先切到 host，多租户过滤器才不会把查询限定到某个租户。
        using (_currentTenant.Change(null))
        {
            // 读阶段独立开一个工作单元，读完即提交释放，不把后续串行探测拖在同一事务里。
            List<(Guid Id, Guid TenantId)> targets;
            // requiresNew keeps the scan in its own unit of work even when the caller already has
            // one open.
            using (var scanUow = _unitOfWorkManager.Begin(requiresNew: true))
            {
                // The false argument turns off detail loading; only Id and TenantId are kept
                // afterward, so no entities from this scan are carried into the probe loop.
                var rows = await _databaseRepository.GetListAsync(
                    x => x.Status != TenantDatabaseStatus.Retired, false, cancellationToken);
                await scanUow.CompleteAsync(cancellationToken);
                targets = rows.Select(x => (x.Id, x.TenantId)).ToList();
            }

            // With no targets the job returns early and opens no write unit of work.
            if (targets.Count == 0)
            {
                return "没有需要巡检的租户库";
            }

            var healthy = 0;
            var unhealthy = 0;
            var unsaved = 0;
            foreach (var (databaseId, tenantId) in targets)
            {
                // Cancellation is checked before each database, so a cancelled run stops between
                // rows; rows already written stay committed.
                cancellationToken.ThrowIfCancellationRequested();

                // 单租户探测失败只记入日志，继续巡检其它租户（不让一库坏扫崩整轮）。
                bool healthyNow;
                string message;
                try
                {
                    var probe = await _provisioner.TestConnectionAsync(tenantId, cancellationToken);
                    healthyNow = probe.Success;
                    // Success gives a null message; a failure with no Error text falls back to
                    // DefaultProbeErrorMessage.
                    message = probe.Success ? null : probe.Error ?? DefaultProbeErrorMessage;
                }
                catch (Exception ex)
                {
                    healthyNow = false;
                    message = ex.Message;
                    _logger.LogWarning(ex, "租户 {TenantId} 的库探测抛异常，本行记为异常后继续巡检其它库。", tenantId);
                }

                // 写阶段每行独立工作单元并兜底：单行落库失败不让整轮巡检回滚。
                try
                {
                    // Each row gets its own new unit of work, so a failed save rolls back only
                    // that row.
                    using (var writeUow = _unitOfWorkManager.Begin(requiresNew: true))
                    {
                        // Rereads by id instead of reusing the scanned entity, so the status check
                        // below sees retirements made after the scan.
                        var db = await _databaseRepository.GetAsync(databaseId, cancellationToken: cancellationToken);
                        if (db.Status == TenantDatabaseStatus.Retired)
                        {
                            // 扫描读到本行后到这里之间已被退役：跳过，不给退役库写健康快照。
                            await writeUow.CompleteAsync(cancellationToken);
                            // A row skipped here is counted in none of healthy, unhealthy or
                            // unsaved, so the three counts can add up to less than targets.Count.
                            continue;
                        }

                        // Records the probe outcome, its message and the IClock time on the
                        // entity.
                        db.MarkHealthCheck(healthyNow, message, _clock.Now);
                        await _databaseRepository.UpdateAsync(db, autoSave: true, cancellationToken: cancellationToken);
                        await writeUow.CompleteAsync(cancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    // Counted as unsaved and not as healthy or unhealthy, since the snapshot was
                    // not stored.
                    unsaved++;
                    _logger.LogWarning(ex, "租户 {TenantId} 的健康快照写入失败，本轮跳过该行。", tenantId);
                    continue;
                }

                if (healthyNow)
                {
                    healthy++;
                }
                else
                {
                    unhealthy++;
                    _logger.LogWarning("租户库健康巡检发现异常：租户 {TenantId}，原因：{Message}", tenantId, message);
                }
            }

            var summary = $"巡检 {targets.Count} 个租户库：健康 {healthy}，异常 {unhealthy}";
            // Example: 5 targets with 3 healthy, 1 unhealthy and 1 failed write give the summary
            // plus the 写入失败 1 suffix; with no failed writes the summary is returned alone.
            return unsaved == 0 ? summary : $"{summary}，写入失败 {unsaved}（下一轮重试）";
        }
    }
}
