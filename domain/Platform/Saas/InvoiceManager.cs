/*
 * Invoice requests of a tenant: a request covers paid orders of that tenant that no other live
 * request (not rejected or cancelled) already claims; its amount is what was paid for them.
 */
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace RenraTia.Platform.Saas;

/// <summary>
/// Carries an applicant's input. CreateRequestAsync checks only Title and OrderIds itself and hands
/// the whole model to the InvoiceRequest constructor.
/// </summary>
public class InvoiceApplyModel
{
    /// <summary>
    /// Order ids are deduplicated before the lookup, so an id listed twice counts once. An empty
    /// list is rejected.
    /// </summary>
    public List<Guid> OrderIds { get; set; } = [];
    public InvoiceType InvoiceType { get; set; }
    public InvoiceTitleType TitleType { get; set; }
    public string? Title { get; set; }
    public string? TaxNo { get; set; }
    public string? BankName { get; set; }
    public string? BankAccount { get; set; }
    public string? RegisterAddress { get; set; }
    public string? RegisterPhone { get; set; }
    public string? ReceiverEmail { get; set; }
    public string? ReceiverPhone { get; set; }
    public string? Remark { get; set; }
    public Guid? SourceFileId { get; set; }
}

public interface IInvoiceManager
{
    Task<InvoiceRequest> CreateRequestAsync(Guid tenantId, InvoiceApplyModel model);

    /// <summary>Order numbers (case-insensitive) claimed by the tenant's live requests.</summary>
    Task<HashSet<string>> GetOccupiedOrderNosAsync(Guid tenantId);
}

public class InvoiceManager : DomainService, IInvoiceManager
{
    private readonly IRepository<InvoiceRequest, Guid> _requestRepository;
    private readonly IRepository<TenantSubscriptionOrder, Guid> _orderRepository;

    public InvoiceManager(IRepository<InvoiceRequest, Guid> requestRepository, IRepository<TenantSubscriptionOrder, Guid> orderRepository)
    {
        _requestRepository = requestRepository;
        _orderRepository = orderRepository;
    }

    public async Task<InvoiceRequest> CreateRequestAsync(Guid tenantId, InvoiceApplyModel model)
    {
        // The title is checked before any repository call, so a blank or whitespace-only title
        // fails without touching storage.
        if (model.Title.IsNullOrWhiteSpace())
        {
            throw new BusinessException("RenraTia:Invoice:TitleRequired");
        }

        // Deduplication keeps the count comparison below correct. Without it, [A, A] would expect
        // two orders while the query can return only one, and a valid request would be refused.
        var ids = model.OrderIds.Distinct().ToList();
        // Ids that don't exist, belong to another tenant or are not Paid drop out of this result
        // silently.
        var orders = await _orderRepository.GetListAsync(x => ids.Contains(x.Id) && x.TenantId == tenantId && x.Status == SubscriptionOrderStatus.Paid);
        // Any dropped id makes the counts differ. For example, three ids with one pending order
        // return two orders; 2 ≠ 3, so the whole request fails.
        if (ids.Count == 0 || orders.Count != ids.Count)
        {
            throw new BusinessException("RenraTia:Invoice:OrdersNotInvoiceable");
        }

        // The set ignores case, so a claim written in another case still blocks the order.
        var occupied = await GetOccupiedOrderNosAsync(tenantId);
        var taken = orders.Where(x => occupied.Contains(x.OrderNo)).Select(x => x.OrderNo).ToList();
        // The error data names every order that is already claimed, comma-joined, not just the
        // first.
        if (taken.Count > 0)
        {
            throw new BusinessException("RenraTia:Invoice:OrdersAlreadyInvoiced").WithData("orderNos", string.Join(",", taken));
        }

        // "INV", then the clock's time as 14 digits, then a random number from 0 to 99999 padded
        // to five digits. Nothing here checks that the number is unused.
        var requestNo = $"INV{Clock.Now:yyyyMMddHHmmss}{Random.Shared.Next(100000):D5}";
        // Order numbers are stored in order of payment time. The amount is the sum of PaidAmount,
        // not of the orders' list Amount.
        var request = new InvoiceRequest(GuidGenerator.Create(), tenantId, requestNo, model,
            orders.OrderBy(x => x.PaidTime).Select(x => x.OrderNo).ToList(), orders.Sum(x => x.PaidAmount));
        return await _requestRepository.InsertAsync(request, autoSave: true);
    }

    public async Task<HashSet<string>> GetOccupiedOrderNosAsync(Guid tenantId)
    {
        // Rejected and cancelled requests release their orders; every other status keeps them
        // claimed.
        var requests = await _requestRepository.GetListAsync(x => x.TenantId == tenantId
            && x.Status != InvoiceStatus.Rejected && x.Status != InvoiceStatus.Cancelled);
        // OrderNos is read as a comma-separated list. A null value adds nothing, and empty pieces,
        // such as those from a trailing comma, are skipped.
        return requests.SelectMany(x => (x.OrderNos ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
