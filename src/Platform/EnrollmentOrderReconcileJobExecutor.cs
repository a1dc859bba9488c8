/*
 * Catches enrollment payments whose provider notification never arrived. It takes up to 100 orders
 * of the host and of each tenant (in its own database) still pending more than ten minutes after
 * creation and asks the active payment gateway for each one's trade state. For orders reported
 * paid, it reloads the order in its own tenant scope and unit of work and confirms the payment
 * through the order manager. Orders that fail to query, aren't reported paid or show a different amount are left
 * unchanged, so they match again on the next run. The summary gives how many orders were queried
 * and how many were confirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Education;
using RenraTia.Payments;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using RenraTia.MultiTenancy;
using Volo.Abp.TenantManagement;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Platform;

/// <summary>
/// 报读订单支付对账执行器：扫描「待支付 + 创建超 10 分钟」
/// 的订单主动查单，查到已支付则走统一收款入口 <see cref="EnrollmentOrderManager.ConfirmPaymentAsync"/>
/// 补建学籍（回调丢失兜底）。可重复执行（幂等）：已转已支付的订单状态过滤不会再命中；
/// 查单非已支付一律跳过留待下轮，不动单。
/// </summary>
[ExposeServices(typeof(IScheduledJobExecutor))]
public class EnrollmentOrderReconcileJobExecutor : IScheduledJobExecutor, ITransientDependency
{
    // 订单创建满 10 分钟仍未付：可能是回调丢失也可能用户未付，查单兜底。
    private static readonly TimeSpan ReconcileAfter = TimeSpan.FromMinutes(10);

    private readonly IRepository<EnrollmentOrder, Guid> _orderRepository;
    private readonly EnrollmentOrderManager _orderManager;
    private readonly PaymentGatewaySelector _gatewaySelector;
    private readonly ICurrentTenant _currentTenant;
    private readonly IClock _clock;
    private readonly ITenantRepository _tenantRepository;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IAsyncQueryableExecuter _asyncExecuter;
    private readonly ILogger<EnrollmentOrderReconcileJobExecutor> _logger;

    public EnrollmentOrderReconcileJobExecutor(
        IRepository<EnrollmentOrder, Guid> orderRepository,
        EnrollmentOrderManager orderManager,
        PaymentGatewaySelector gatewaySelector,
        ICurrentTenant currentTenant,
        IClock clock,
        ITenantRepository tenantRepository,
        IUnitOfWorkManager unitOfWorkManager,
        IAsyncQueryableExecuter asyncExecuter,
        ILogger<EnrollmentOrderReconcileJobExecutor> logger)
    {
        _orderRepository = orderRepository;
        _orderManager = orderManager;
        _gatewaySelector = gatewaySelector;
        _currentTenant = currentTenant;
        _clock = clock;
        _tenantRepository = tenantRepository;
        _unitOfWorkManager = unitOfWorkManager;
        _asyncExecuter = asyncExecuter;
        _logger = logger;
    }

    public string Key => "enrollment-order-reconcile";

    public string DisplayName => "报读订单支付对账";

    public string Description =>
        "每 5 分钟对创建超过 10 分钟的待支付报读订单主动查单，查到已支付则走统一收款入口补建学籍（P11-2，回调丢失兜底，幂等）。";

    public async Task<string> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        if (!RenraTiaEducationFeature.Enabled)
        {
            return "skipped: education module disabled";
        }

        // Candidates must have been created before now minus ten minutes. A run at 12:00, for
        // example, considers only pending orders created before 11:50.
        var threshold = _clock.Now.Subtract(ReconcileAfter);
        var gateway = _gatewaySelector.Get();
        // With no online gateway configured there is nothing to query, so the run returns before
        // touching the database.
        if (gateway is NullPaymentGateway)
        {
            return "skipped: no online gateway configured";
        }

        var confirmed = 0;
        var checkedCount = 0;

        // 跨租户候选扫描：先宿主、再逐租户切换（各用其库）+ 显式 UoW。
        var candidates = new List<EnrollmentOrder>();
        using (var scanUow = _unitOfWorkManager.Begin(requiresNew: true))
        {
            foreach (var tenantId in await _tenantRepository.GetHostAndTenantIdsAsync(cancellationToken))
            {
                using (_currentTenant.Change(tenantId))
                {
                    var queryable = await _orderRepository.GetQueryableAsync();
                    candidates.AddRange(await _asyncExecuter.ToListAsync(
                        queryable
                            .Where(o => o.Status == EnrollmentOrderStatus.Pending && o.CreationTime < threshold)
                            .Take(100),
                        cancellationToken));
                }
            }

            await scanUow.CompleteAsync(cancellationToken);
        }

        foreach (var candidate in candidates)
        {
            // Cancellation is checked at the start of each candidate, so a cancelled run stops
            // before its next gateway call.
            cancellationToken.ThrowIfCancellationRequested();
            // The checked count includes every candidate whose query was attempted, even one whose
            // query then throws.
            checkedCount++;

            PaymentQueryResult queryResult;
            try
            {
                // The gateway is called outside any tenant scope or transaction, with the order
                // number read by the scan. If the call throws, the order is skipped for this run
                // only.
                queryResult = await gateway.QueryAsync(candidate.OrderNo, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "报读订单查单失败：{OrderNo}（下轮重试）", candidate.OrderNo);
                continue;
            }

            if (queryResult.State != PaymentTradeState.Paid)
            {
                // 非已支付：不动单，留待下轮。
                continue;
            }

            using (_currentTenant.Change(candidate.TenantId))
            using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
            {
                // 在事务内重新加载受管实体（带明细与支付子项用于开通建学籍与幂等判定）。
                var queryable = await _orderRepository.WithDetailsAsync(x => x.Items, x => x.Payments);
                var entities = await _asyncExecuter.ToListAsync(
                    queryable.Where(x => x.Id == candidate.Id), cancellationToken);
                var order = entities.FirstOrDefault();
                // If the reloaded order is missing or IsPayable is false, the order is skipped
                // with no changes.
                if (order is null || !order.IsPayable)
                {
                    continue;
                }

                // Both amounts are rounded to two decimals, midpoint away from zero, before the
                // exact comparison. Payable 300.00 with 100.00 already paid gives a due of 200.00.
                // A provider amount of 199.995 rounds to 200.00 and matches. A null provider
                // amount counts as 0.
                var due = decimal.Round(order.PayableAmount - order.PaidAmount, 2, MidpointRounding.AwayFromZero);
                var paid = decimal.Round(queryResult.PaidAmount ?? 0m, 2, MidpointRounding.AwayFromZero);
                if (paid != due)
                {
                    _logger.LogWarning(
                        "报读订单对账金额不符跳过：{OrderNo} 欠款 {Due} 渠道实收 {Paid}",
                        order.OrderNo, due, paid);
                    continue;
                }

                // The rounded provider amount is the one confirmed. It is recorded as online pay,
                // with the provider's transaction id and an operator remark naming the gateway
                // provider.
                await _orderManager.ConfirmPaymentAsync(
                    order,
                    paid,
                    EnrollmentPayMethod.OnlinePay,
                    externalTransactionId: queryResult.ExternalTransactionId,
                    payerUserId: null,
                    operatorRemark: "reconcile:" + gateway.Provider,
                    now: _clock.Now,
                    remark: "查单补偿确认收款");
                await _orderRepository.UpdateAsync(order, true, cancellationToken);
                await uow.CompleteAsync(cancellationToken);
                confirmed++;
            }
        }

        return $"checked={checkedCount} confirmed={confirmed}";
    }
}
