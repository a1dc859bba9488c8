/*
 * Closes the previous day's books for every tenant, then for the host, one tenant at a time. The
 * tenant list is read in its own short unit of work. For each tenant, the ambient tenant is
 * switched, and inside a fresh unit of work the calculator builds a snapshot for the date and
 * records the closing. A failure in one tenant is logged and skipped so the others still close.
 * The summary reports the date, how many closings succeeded and the total issue count.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Education;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Platform;

/// <summary>
/// 报读日终对账执行器：每天把「前一日」按机构汇总应收/实收/退款，
/// 并做应收-实收-退款 + 订单台账-收款流水-退款单 三方勾稽，差异留痕便于财务日终跑批。
/// </summary>
[ExposeServices(typeof(IScheduledJobExecutor))]
public class EnrollmentDailyClosingJobExecutor : IScheduledJobExecutor, ITransientDependency
{
    private readonly EnrollmentDailyClosingCalculator _calculator;
    private readonly ITenantRepository _tenantRepository;
    private readonly ICurrentTenant _currentTenant;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IClock _clock;
    private readonly ILogger<EnrollmentDailyClosingJobExecutor> _logger;

    public EnrollmentDailyClosingJobExecutor(
        EnrollmentDailyClosingCalculator calculator,
        ITenantRepository tenantRepository,
        ICurrentTenant currentTenant,
        IUnitOfWorkManager unitOfWorkManager,
        IClock clock,
        ILogger<EnrollmentDailyClosingJobExecutor> logger)
    {
        _calculator = calculator;
        _tenantRepository = tenantRepository;
        _currentTenant = currentTenant;
        _unitOfWorkManager = unitOfWorkManager;
        _clock = clock;
        _logger = logger;
    }

    public string Key => "enrollment-daily-closing";

    public string DisplayName => "报读日终对账";

    public string Description => "每天 00:10 结算前一日：应收/实收/退款汇总 + 订单台账、收款流水、退款单三方勾稽，差异留痕（P11-4，幂等）。";

    public async Task<string> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        // The closing date is derived from the clock's current date, so a run at any hour on day D
        // closes day D−1. A second run on the same day targets that same date again.
        var today = _clock.Now.Date;
        var closingDate = today.AddDays(-1); // 结算前一日，跑批当天结算一次
        var closed = 0;
        var issues = 0;

        // 先枚举全部租户再逐租户结算；宿主自身数据也结算一次。
        List<Volo.Abp.TenantManagement.Tenant> tenants;
        // The scan unit of work is completed before the loop, so each tenant's closing commits in
        // its own transaction instead of in one shared one.
        using (var scanUow = _unitOfWorkManager.Begin(requiresNew: true))
        {
            tenants = await _tenantRepository.GetListAsync(cancellationToken: cancellationToken);
            await scanUow.CompleteAsync(cancellationToken);
        }

        foreach (var tenant in tenants)
        {
            using (_currentTenant.Change(tenant.Id))
            {
                var result = await TryCloseAsync(closingDate, tenant.Name, cancellationToken);
                if (result.ok)
                {
                    closed++;
                    issues += result.issues;
                }
            }
        }

        // Change(null) runs the same closing against host-owned data. A successful host closing
        // counts toward the same tenants total, so three tenants plus the host, all succeeding,
        // report tenants=4.
        using (_currentTenant.Change(null))
        {
            var result = await TryCloseAsync(closingDate, "host", cancellationToken);
            if (result.ok)
            {
                closed++;
                issues += result.issues;
            }
        }

        return $"date={closingDate:yyyy-MM-dd}; tenants={closed}; issues={issues}";
    }

    /// <summary>
    /// Returns (true, issue count) only when the build, the close and the commit all finish. Any
    /// exception, including one raised by the commit, is logged with the tenant name and becomes
    /// (false, 0), so a failed tenant adds nothing to either counter.
    /// </summary>
    private async Task<(bool ok, int issues)> TryCloseAsync(DateTime date, string tenantName, CancellationToken ct)
    {
        try
        {
            using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
            {
                var snapshot = await _calculator.BuildAsync(date, ct);
                await _calculator.CloseAsync(snapshot, operatorId: null, operatorName: "系统日结", ct);
                await uow.CompleteAsync(ct);
                return (true, snapshot.IssueCount);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "日终对账失败：租户 {Tenant}，日期 {Date}", tenantName, date);
            return (false, 0);
        }
    }
}
