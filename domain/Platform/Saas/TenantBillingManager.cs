/*
 * Subscription orders of a tenant: an order is placed for an active edition and a number of
 * months; once paid (gateway callback or offline confirmation) the tenant's subscription moves to
 * the ordered edition and runs on from its current end, or from now when it has lapsed.
 */
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;

namespace RenraTia.Platform.Saas;

public interface ITenantBillingManager
{
    Task<TenantSubscriptionOrder> CreateOrderAsync(Guid tenantId, Guid editionId, int months, string? remark);

    Task ConfirmPaymentAsync(TenantSubscriptionOrder order, decimal paidAmount, string paymentMethod, string? externalOrderNo);
}

public class TenantBillingManager : DomainService, ITenantBillingManager
{
    private readonly IRepository<TenantSubscriptionOrder, Guid> _orderRepository;
    private readonly IRepository<TenantSubscription, Guid> _subscriptionRepository;
    private readonly IRepository<TenantEdition, Guid> _editionRepository;
    private readonly IRepository<Tenant, Guid> _tenantRepository;
    private readonly IDataFilter _dataFilter;

    public TenantBillingManager(
        IRepository<TenantSubscriptionOrder, Guid> orderRepository,
        IRepository<TenantSubscription, Guid> subscriptionRepository,
        IRepository<TenantEdition, Guid> editionRepository,
        IRepository<Tenant, Guid> tenantRepository,
        IDataFilter dataFilter)
    {
        _orderRepository = orderRepository;
        _subscriptionRepository = subscriptionRepository;
        _editionRepository = editionRepository;
        _tenantRepository = tenantRepository;
        _dataFilter = dataFilter;
    }

    public async Task<TenantSubscriptionOrder> CreateOrderAsync(Guid tenantId, Guid editionId, int months, string? remark)
    {
        // Zero or negative month counts are rejected before any lookup.
        if (months <= 0)
        {
            throw new BusinessException("RenraTia:Saas:InvalidMonths").WithData("months", months);
        }

        var edition = await _editionRepository.FindAsync(editionId);
        // Unknown and inactive editions give the same error.
        if (edition == null || !edition.IsActive)
        {
            throw new BusinessException("RenraTia:Saas:EditionNotFound");
        }

        // The tenant is looked up with no current tenant set, so the check does not depend on the
        // caller's tenant context.
        using (CurrentTenant.Change(null))
        {
            if (await _tenantRepository.FindAsync(tenantId) == null)
            {
                throw new BusinessException("RenraTia:Saas:TenantNotFound");
            }
        }

        var now = Clock.Now;
        // "SO", the clock's time as 14 digits, then five random digits. Uniqueness is not checked
        // here.
        var orderNo = $"SO{now:yyyyMMddHHmmss}{Random.Shared.Next(100000):D5}";
        // This start is provisional; ConfirmPaymentAsync computes it again at payment.
        var order = new TenantSubscriptionOrder(GuidGenerator.Create(), tenantId, orderNo, edition, months,
            await GetPeriodStartAsync(tenantId, now), remark);
        return await _orderRepository.InsertAsync(order, autoSave: true);
    }

    public async Task ConfirmPaymentAsync(TenantSubscriptionOrder order, decimal paidAmount, string paymentMethod, string? externalOrderNo)
    {
        // .Value throws if the order carries no tenant.
        var tenantId = order.TenantId!.Value;
        var now = Clock.Now;
        // MarkPaid throws for an order that is not Pending, before anything is saved. Recomputing
        // the start at payment means a delay between ordering and paying costs no service time.
        // With a running subscription ending at E, the paid period runs from E to E plus Months;
        // otherwise it starts now.
        order.MarkPaid(paidAmount, paymentMethod, externalOrderNo, now, await GetPeriodStartAsync(tenantId, now));
        await _orderRepository.UpdateAsync(order, autoSave: true);

        // Loaded again after the order is saved. This is the same latest subscription
        // GetPeriodStartAsync examined.
        var subscription = await FindLatestSubscriptionAsync(tenantId);
        if (subscription == null)
        {
            // A first subscription takes the order's period and keeps the order number as its
            // remark.
            await _subscriptionRepository.InsertAsync(new TenantSubscription(GuidGenerator.Create(), tenantId, order.EditionId,
                order.PeriodStart, order.PeriodEnd, false, order.OrderNo), autoSave: true);
            return;
        }

        // A renewal of a running subscription keeps its start; a lapsed one starts again now.
        subscription.ChangeEdition(order.EditionId);
        // In both branches the end becomes the order's PeriodEnd. For example, a running
        // subscription ending at E and renewed for 3 months ends at E plus 3 months. Renew also
        // reactivates a cancelled subscription.
        subscription.Renew(subscription.IsEffective(now) ? subscription.StartTime : order.PeriodStart, order.PeriodEnd, false);
        await _subscriptionRepository.UpdateAsync(subscription, autoSave: true);
    }

    /// <summary>The end of the tenant's running subscription, or now when it has none, has lapsed or never ends.</summary>
    private async Task<DateTime> GetPeriodStartAsync(Guid tenantId, DateTime now)
    {
        var subscription = await FindLatestSubscriptionAsync(tenantId);
        // A cancelled, lapsed or unlimited subscription, or one ending exactly now, yields now.
        return subscription != null && subscription.IsEffective(now) && subscription.EndTime > now ? subscription.EndTime.Value : now;
    }

    private async Task<TenantSubscription?> FindLatestSubscriptionAsync(Guid tenantId)
    {
        // The tenant filter is off, so the lookup works whatever tenant is current. Cancelled
        // subscriptions are included, and the one with the latest start wins.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            return (await _subscriptionRepository.GetListAsync(x => x.TenantId == tenantId))
                .OrderByDescending(x => x.StartTime).FirstOrDefault();
        }
    }
}
