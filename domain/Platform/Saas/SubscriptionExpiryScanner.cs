/*
 * The subscription expiry scan: a tenant whose active subscription ends in 7, 3, 1 or 0 days gets
 * a reminder (once a day) in the inbox of its earliest user; one that has run out is moved to the
 * fallback edition with no end. Running it again the same day changes nothing.
 */
using RenraTia.Platform.Messaging;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Saas;

public interface ISubscriptionExpiryScanner
{
    /// <summary><paramref name="now"/> defaults to the clock.</summary>
    Task<SubscriptionExpiryScanResult> ScanAsync(string fallbackEditionCode, DateTime? now = null);
}

public class SubscriptionExpiryScanResult
{
    /// <summary>
    /// Counts tenants, not rows: one for each tenant whose latest loaded subscription was examined.
    /// </summary>
    public int Scanned { get; set; }
    public int Reminded { get; set; }
    public int Downgraded { get; set; }
    /// <summary>Set when expired subscriptions were left because the fallback edition does not exist.</summary>
    public string? MissingFallbackEdition { get; set; }

    public override string ToString() =>
        $"扫描 {Scanned} 个订阅，提醒 {Reminded} 个，降级 {Downgraded} 个"
        + (MissingFallbackEdition == null ? string.Empty : $"；兜底套餐 {MissingFallbackEdition} 不存在，已到期订阅未降级");
}

public class SubscriptionExpiryScanner : DomainService, ISubscriptionExpiryScanner
{
    /// <summary>
    /// Also serves as the key of the once-a-day check against the message log.
    /// </summary>
    public const string ReminderTemplateCode = "Subscription.ExpiryReminder";
    /// <summary>
    /// Remaining days must equal one of these exactly. A subscription with 5 days left gets no
    /// reminder that day.
    /// </summary>
    private static readonly int[] ReminderDays = [7, 3, 1, 0];

    private readonly IRepository<TenantSubscription, Guid> _subscriptionRepository;
    private readonly IRepository<TenantEdition, Guid> _editionRepository;
    private readonly IRepository<IdentityUser, Guid> _userRepository;
    private readonly IRepository<MessageLog, Guid> _messageLogRepository;
    private readonly IMessageDispatcher _dispatcher;
    private readonly IDataFilter _dataFilter;

    public SubscriptionExpiryScanner(
        IRepository<TenantSubscription, Guid> subscriptionRepository,
        IRepository<TenantEdition, Guid> editionRepository,
        IRepository<IdentityUser, Guid> userRepository,
        IRepository<MessageLog, Guid> messageLogRepository,
        IMessageDispatcher dispatcher,
        IDataFilter dataFilter)
    {
        _subscriptionRepository = subscriptionRepository;
        _editionRepository = editionRepository;
        _userRepository = userRepository;
        _messageLogRepository = messageLogRepository;
        _dispatcher = dispatcher;
        _dataFilter = dataFilter;
    }

    public async Task<SubscriptionExpiryScanResult> ScanAsync(string fallbackEditionCode, DateTime? now = null)
    {
        var time = now ?? Clock.Now;
        var result = new SubscriptionExpiryScanResult();
        // Normalized the way TenantEdition.Update stores codes, so " Basic " finds "basic".
        var code = fallbackEditionCode.Trim().ToLowerInvariant();
        // Looked up once per scan. It is null when no edition has that code.
        var fallback = await _editionRepository.FirstOrDefaultAsync(x => x.Code == code);
        // Maps edition ids to names for the reminder text. An edition missing from the map is
        // shown as "-".
        var editions = (await _editionRepository.GetListAsync()).ToDictionary(x => x.Id, x => x.Name);

        List<TenantSubscription> subscriptions;
        // With the tenant filter off, subscriptions of every tenant load in one query.
        // Subscriptions without an end and rows without a tenant are excluded.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            subscriptions = await _subscriptionRepository.GetListAsync(x =>
                x.Status == TenantSubscriptionStatus.Active && x.EndTime != null && x.TenantId != null);
        }

        // Only each tenant's latest subscription counts.
        foreach (var subscription in subscriptions.GroupBy(x => x.TenantId).Select(g => g.OrderByDescending(x => x.StartTime).First()))
        {
            result.Scanned++;
            var tenantId = subscription.TenantId!.Value;
            // Only Active rows were loaded, so "not effective" here means the end lies before the
            // scan time.
            if (!subscription.IsEffective(time))
            {
                if (fallback == null)
                {
                    // The subscription stays as it is and counts only as scanned. The next scan
                    // meets it again.
                    result.MissingFallbackEdition = code;
                    continue;
                }

                subscription.ChangeEdition(fallback.Id);
                // With no end, the subscription no longer matches the query above, which is why a
                // second run finds nothing left to downgrade.
                subscription.Renew(time, null, false);
                await _subscriptionRepository.UpdateAsync(subscription, autoSave: true);
                result.Downgraded++;
                continue;
            }

            // Counts calendar days from today to the end day; an end two days after today gives 2.
            // On the end day itself it is 0, and the subscription is still effective.
            var days = subscription.RemainingDays(time);
            // Short-circuit evaluation means RemindAsync runs only on the listed days.
            if (ReminderDays.Contains(days) && await RemindAsync(tenantId, subscription, editions.GetValueOrDefault(subscription.EditionId), days, time))
            {
                result.Reminded++;
            }
        }

        return result;
    }

    private async Task<bool> RemindAsync(Guid tenantId, TenantSubscription subscription, string? editionName, int days, DateTime now)
    {
        // Switching the tenant scopes the user and message log queries to that tenant.
        using (CurrentTenant.Change(tenantId))
        {
            // The receiver is the id, as a string, of the tenant's earliest-created user. A tenant
            // without users gets no reminder.
            var receiver = (await _userRepository.GetListAsync()).OrderBy(x => x.CreationTime).FirstOrDefault()?.Id.ToString();
            var today = now.Date;
            // Any reminder logged for this receiver since midnight of the scan day blocks another
            // one, whatever its days value was.
            if (receiver == null || await _messageLogRepository.AnyAsync(x =>
                    x.TemplateCode == ReminderTemplateCode && x.Receiver == receiver && x.CreationTime >= today))
            {
                return false;
            }

            // The model carries the edition name, the end date as yyyy-MM-dd and the number of
            // days left.
            var result = await _dispatcher.SendAsync(new MessageSendRequest
            {
                TemplateCode = ReminderTemplateCode,
                Receiver = receiver,
                Model = new Dictionary<string, object>
                {
                    ["editionName"] = editionName ?? "-",
                    ["endTime"] = subscription.EndTime!.Value.ToString("yyyy-MM-dd"),
                    ["days"] = days
                }
            });
            // Counted as reminded only when the dispatcher reports success.
            return result.IsSuccess;
        }
    }
}
