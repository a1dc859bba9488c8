/*
 * Builds a monthly statement for each tenant from its paid subscription orders and can notify the
 * tenant. GenerateAsync first resolves the month and reads every tenant's paid orders in one query
 * across all tenants. It then handles each tenant in its own tenant scope and new unit of work: it
 * skips a statement already sent, otherwise inserts or rebuilds it, sends the notice, and marks
 * the statement sent or failed. A failure for one tenant is logged and does not stop the others,
 * and the counters become a localized summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using RenraTia.Localization;
using RenraTia.Platform.Messaging;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 生成指定月份（默认上个月）的账单并通知租户管理员。
/// </summary>
public class MonthlyBillingStatementService : IMonthlyBillingStatementService, ITransientDependency
{
    /// <summary>
    /// Template code passed to the message dispatcher for every statement notice.
    /// </summary>
    public const string TemplateCode = "Subscription.MonthlyBill";

    private readonly IRepository<TenantSubscriptionOrder, Guid> _orderRepository;
    private readonly IRepository<BillingStatement, Guid> _statementRepository;
    private readonly IRepository<TenantSubscription, Guid> _subscriptionRepository;
    private readonly IRepository<TenantEdition, Guid> _editionRepository;
    private readonly IRepository<IdentityUser, Guid> _userRepository;
    private readonly IMessageDispatcher _dispatcher;
    private readonly ICurrentTenant _currentTenant;
    private readonly ITenantStore _tenantStore;
    private readonly IDataFilter _dataFilter;
    private readonly IGuidGenerator _guidGenerator;
    private readonly IStringLocalizer<RenraTiaResource> _localizer;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IClock _clock;
    private readonly ILogger<MonthlyBillingStatementService> _logger;

    public MonthlyBillingStatementService(
        IRepository<TenantSubscriptionOrder, Guid> orderRepository,
        IRepository<BillingStatement, Guid> statementRepository,
        IRepository<TenantSubscription, Guid> subscriptionRepository,
        IRepository<TenantEdition, Guid> editionRepository,
        IRepository<IdentityUser, Guid> userRepository,
        IMessageDispatcher dispatcher,
        ICurrentTenant currentTenant,
        ITenantStore tenantStore,
        IDataFilter dataFilter,
        IGuidGenerator guidGenerator,
        IStringLocalizer<RenraTiaResource> localizer,
        IUnitOfWorkManager unitOfWorkManager,
        IClock clock,
        ILogger<MonthlyBillingStatementService> logger)
    {
        _orderRepository = orderRepository;
        _statementRepository = statementRepository;
        _subscriptionRepository = subscriptionRepository;
        _editionRepository = editionRepository;
        _userRepository = userRepository;
        _dispatcher = dispatcher;
        _currentTenant = currentTenant;
        _tenantStore = tenantStore;
        _dataFilter = dataFilter;
        _guidGenerator = guidGenerator;
        _localizer = localizer;
        _unitOfWorkManager = unitOfWorkManager;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// A missing or invalid periodMonth falls back to the previous month, and send false only
    /// builds statements. The counters can overlap: a tenant counted as generated is also counted
    /// as failed if the notice or a later save fails.
    /// </summary>
    public async Task<string> GenerateAsync(string? periodMonth = null, bool send = true)
    {
        var month = NormalizeMonth(periodMonth);
        // The range is half-open. Start is midnight on the first day of the month and end is
        // midnight on the first day of the next month, so a payment in the month's last second
        // counts and one at the next month's midnight does not.
        var start = DateTime.ParseExact($"{month}-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var end = start.AddMonths(1);

        // 跨租户扫描需要关闭租户过滤
        List<TenantSubscriptionOrder> paidOrders;
        // The order read runs in its own new unit of work, completed before any tenant's work
        // begins. The multi-tenant filter is disabled only inside it, so every tenant's orders are
        // returned.
        using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
        {
            using (_dataFilter.Disable<IMultiTenant>())
            {
                paidOrders = await _orderRepository.GetListAsync(x =>
                    x.Status == SubscriptionOrderStatus.Paid
                    && x.PaidTime != null
                    && x.PaidTime >= start
                    && x.PaidTime < end
                    && x.TenantId != null
                );
                await uow.CompleteAsync();
            }
        }

        // The null-forgiving access holds because the query kept only orders that have a TenantId.
        var byTenant = paidOrders.GroupBy(x => x.TenantId!.Value);
        int generated = 0, sent = 0, alreadyGenerated = 0, failed = 0;

        foreach (var group in byTenant)
        {
            var tenantId = group.Key;
            try
            {
                // Switching the current tenant makes tenant-filtered queries below, such as the
                // statement lookup by month alone, see only this tenant's rows.
                using var change = _currentTenant.Change(tenantId);
                using var tenantUow = _unitOfWorkManager.Begin(requiresNew: true);

                // Sorting by paid time makes orders.Last() the most recently paid order, which the
                // edition-name fallbacks use.
                var orders = group.OrderBy(x => x.PaidTime).ToList();
                var existing = await _statementRepository.FirstOrDefaultAsync(x => x.PeriodMonth == month);
                // A statement already sent is left untouched. Any other existing statement,
                // including a failed one, is rebuilt and sent again.
                if (existing != null && existing.Status == BillingStatementStatus.Sent)
                {
                    alreadyGenerated++;
                    continue;
                }

                var subscription = await _subscriptionRepository.FirstOrDefaultAsync(x => x.TenantId == tenantId);
                // Without a subscription, the edition name comes from the latest order. With one,
                // it comes from the edition record, and the Rebuild call falls back to the latest
                // order if that edition is not found.
                var editionName = subscription == null
                    ? orders.Last().EditionName
                    : await GetEditionNameAsync(subscription.EditionId);

                // An existing statement is rebuilt in place rather than duplicated.
                var statement = existing ?? new BillingStatement(_guidGenerator.Create(), tenantId, month);
                statement.Rebuild(
                    orderCount: orders.Count,
                    paidAmount: orders.Sum(x => x.PaidAmount),
                    discountAmount: 0m,
                    invoiceAmount: 0m,
                    editionName: editionName ?? orders.Last().EditionName,
                    subscriptionEndTime: subscription?.EndTime,
                    orderNos: orders.Select(x => x.OrderNo)
                );
                if (existing == null)
                    await _statementRepository.InsertAsync(statement, autoSave: true);
                else
                    await _statementRepository.UpdateAsync(statement, autoSave: true);
                generated++;

                // With send false, the tenant's work ends here and no receiver is looked up.
                if (!send) continue;

                var receiver = await FindReceiverAsync(tenantId);
                if (receiver == null)
                {
                    // A tenant with no users has no receiver, so the statement is marked failed
                    // with a localized reason.
                    statement.MarkFailed(_localizer["Saas:NoReceiverForStatement"].Value);
                    await _statementRepository.UpdateAsync(statement, autoSave: true);
                    failed++;
                    continue;
                }

                // The receiver is the user id as a string. The paid amount is formatted with two
                // decimals, and a missing subscription end time shows as "-".
                var result = await _dispatcher.SendAsync(new MessageSendRequest
                {
                    TemplateCode = TemplateCode,
                    Receiver = receiver.Id.ToString(),
                    Model = new Dictionary<string, object?>
                    {
                        ["tenantName"] = await GetTenantNameAsync(tenantId),
                        ["periodMonth"] = month,
                        ["orderCount"] = statement.OrderCount,
                        ["paidAmount"] = statement.PaidAmount.ToString("0.00"),
                        ["editionName"] = statement.EditionName,
                        ["endTime"] = statement.SubscriptionEndTime?.ToString("yyyy-MM-dd") ?? "-",
                        ["orderNos"] = statement.OrderNos,
                    },
                });

                // MarkSent is called only after a successful dispatch. If MarkSent returns false,
                // the statement is marked failed with the dispatcher's error message.
                if (result.IsSuccess && statement.MarkSent(receiver.Id.ToString(), _clock.Now))
                {
                    await _statementRepository.UpdateAsync(statement, autoSave: true);
                    sent++;
                }
                else
                {
                    statement.MarkFailed(result.ErrorMessage);
                    await _statementRepository.UpdateAsync(statement, autoSave: true);
                    failed++;
                }

                await tenantUow.CompleteAsync();
            }
            catch (Exception ex)
            {
                // Any exception in this tenant's work counts as one failure and is logged, and the
                // loop moves on to the next tenant.
                failed++;
                _logger.LogError(ex, "生成租户 {TenantId} 的 {Month} 账单失败", tenantId, month);
            }
        }

        // The localized format receives, in order, the month and the generated, sent, already
        // generated and failed counts.
        var summary = _localizer["Billing:StatementResult", month, generated, sent, alreadyGenerated, failed].Value;
        _logger.LogInformation("月度账单生成完成：{Summary}", summary);
        return summary;
    }

    private string NormalizeMonth(string? periodMonth)
    {
        // Only an exact yyyy-MM string is accepted. A single-digit month or surrounding spaces
        // make it fall back to the month before the clock's current time.
        if (!periodMonth.IsNullOrWhiteSpace() && DateTime.TryParseExact(
                periodMonth,
                "yyyy-MM",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out _))
        {
            return periodMonth!;
        }

        return _clock.Now.AddMonths(-1).ToString("yyyy-MM");
    }

    private async Task<IdentityUser?> FindReceiverAsync(Guid tenantId)
    {
        // 取租户中最早创建的用户作为接收人
        var users = await _userRepository.GetListAsync(x => x.TenantId == tenantId);
        // All of the tenant's users are loaded and sorted in memory, and a tenant with no users
        // yields null.
        return users.OrderBy(x => x.CreationTime).FirstOrDefault();
    }

    private async Task<string?> GetEditionNameAsync(Guid editionId)
    {
        var edition = await _editionRepository.FindAsync(editionId);
        return edition?.Name;
    }

    private async Task<string> GetTenantNameAsync(Guid tenantId)
    {
        var tenant = await _tenantStore.FindAsync(tenantId);
        // When the tenant store has no such tenant, the name falls back to the first eight hex
        // digits of the id in "N" format, which has no hyphens.
        return tenant?.Name ?? tenantId.ToString("N")[..8];
    }
}
