/*
 * Cancels pending enrollment orders whose payment deadline has passed. A first unit of work lists
 * up to 200 such orders of the host and of each tenant (in its own database). Each order is then
 * reloaded in its own tenant scope and unit of work, rechecked, closed at the payment provider
 * where possible, cancelled locally and saved. The result counts only orders actually cancelled.
 * Orders left over by the batch cap still match the query, so later runs pick them up.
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
/// 报读订单超时关单执行器：
/// 扫描超过支付时限仍挂待支付的订单并关闭，
/// 同时尝试在渠道侧关单。可重复执行（幂等）：已关单的订单不会再命中。
/// </summary>
[ExposeServices(typeof(IScheduledJobExecutor))]
public class EnrollmentOrderCloseJobExecutor : IScheduledJobExecutor, ITransientDependency
{
    private readonly IRepository<EnrollmentOrder, Guid> _orderRepository;
    private readonly ICurrentTenant _currentTenant;
    private readonly IClock _clock;
    private readonly ITenantRepository _tenantRepository;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IAsyncQueryableExecuter _asyncExecuter;
    private readonly PaymentGatewaySelector _gatewaySelector;
    private readonly ILogger<EnrollmentOrderCloseJobExecutor> _logger;

    public EnrollmentOrderCloseJobExecutor(
        IRepository<EnrollmentOrder, Guid> orderRepository,
        ICurrentTenant currentTenant,
        IClock clock,
        ITenantRepository tenantRepository,
        IUnitOfWorkManager unitOfWorkManager,
        IAsyncQueryableExecuter asyncExecuter,
        PaymentGatewaySelector gatewaySelector,
        ILogger<EnrollmentOrderCloseJobExecutor> logger)
    {
        _orderRepository = orderRepository;
        _currentTenant = currentTenant;
        _clock = clock;
        _tenantRepository = tenantRepository;
        _unitOfWorkManager = unitOfWorkManager;
        _asyncExecuter = asyncExecuter;
        _gatewaySelector = gatewaySelector;
        _logger = logger;
    }

    public string Key => "enrollment-order-close";

    public string DisplayName => "报读订单超时关单";

    public string Description =>
        "扫描超时未支付的报读订单并关闭，释放班级容量坑位（占坑防超卖，P11-1）。可重复执行（幂等）。";

    public async Task<string> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        // When the education feature is off, the run does nothing and reports that it was skipped.
        if (!RenraTiaEducationFeature.Enabled)
        {
            return "skipped: education module disabled";
        }

        // One timestamp is used for the whole scan. ExpireTime must be strictly earlier than it,
        // so an order that expires exactly at that instant waits for the next run.
        var now = _clock.Now;
        var closed = 0;

        // 跨租户候选扫描：先宿主、再逐租户切换（各用其库）+ 显式 UoW。
        var expired = new List<EnrollmentOrder>();
        using (var scanUow = _unitOfWorkManager.Begin(requiresNew: true))
        {
            foreach (var tenantId in await _tenantRepository.GetHostAndTenantIdsAsync(cancellationToken))
            {
                using (_currentTenant.Change(tenantId))
                {
                    var queryable = await _orderRepository.GetQueryableAsync();
                    expired.AddRange(await _asyncExecuter.ToListAsync(
                        queryable.Where(o => o.Status == EnrollmentOrderStatus.Pending && o.ExpireTime < now).Take(200),
                        cancellationToken));
                }
            }

            await scanUow.CompleteAsync(cancellationToken);
        }

        foreach (var stale in expired)
        {
            using (_currentTenant.Change(stale.TenantId))
            using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
            {
                var queryable = await _orderRepository.WithDetailsAsync(x => x.Items, x => x.Payments);
                // The scanned row is only a candidate. The order is fetched again with its items
                // and payments in its tenant's own scope. If it is gone or no longer Pending, for
                // example because it was paid after the scan, the loop moves on and this unit of
                // work is disposed without a commit.
                var order = await _asyncExecuter.FirstOrDefaultAsync(
                    queryable.Where(x => x.Id == stale.Id), cancellationToken);
                if (order is null || order.Status != EnrollmentOrderStatus.Pending)
                {
                    continue;
                }

                // 渠道侧同步关单：避免超时后用户仍能在渠道付款。
                // 网关故障不阻断本地关单。
                try
                {
                    await _gatewaySelector.Get().CloseAsync(order.OrderNo, cancellationToken);
                }
                catch (Exception closeEx)
                {
                    _logger.LogWarning(closeEx, "渠道关单失败（本地照常关单）：{OrderNo}", order.OrderNo);
                }

                // Cancel gets a fresh clock reading rather than the scan timestamp. Exceptions
                // from Cancel or from the save are not caught, so one ends the whole run, while
                // orders closed earlier in the loop stay committed.
                order.Cancel("超时未支付自动关单", _clock.Now);
                await _orderRepository.UpdateAsync(order, true, cancellationToken);
                await uow.CompleteAsync(cancellationToken);
                closed++;
            }
        }

        return $"closed={closed}";
    }
}
