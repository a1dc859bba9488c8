/*
 * Enrollment finance: the rules that say which orders are receivable or in arrears and which
 * payments and refunds fall in a period, the period a report covers, the headline figures of a
 * period, and the saved daily closing.
 */
using System.Linq.Expressions;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// The rules are expression trees, so they can be passed to Where on an IQueryable and run as part
/// of the query. Every rule that takes a period counts an instant t when start &lt;= t &lt;
/// endExclusive.
/// </summary>
public static class EnrollmentFinanceRules
{
    /// <summary>Orders placed in the period and not closed.</summary>
    public static Expression<Func<EnrollmentOrder, bool>> Receivable(DateTime start, DateTime endExclusive)
        => o => o.CreationTime >= start && o.CreationTime < endExclusive && o.Status != EnrollmentOrderStatus.Closed;

    /// <summary>Payments taken in the period.</summary>
    public static Expression<Func<EnrollmentPayment, bool>> Received(DateTime start, DateTime endExclusive)
        => p => p.PaidTime >= start && p.PaidTime < endExclusive;

    /// <summary>Refunds paid out in the period.</summary>
    public static Expression<Func<EnrollmentRefund, bool>> RefundSettled(DateTime start, DateTime endExclusive)
        => r => r.Status == EnrollmentRefundStatus.Refunded && r.RefundedTime >= start && r.RefundedTime < endExclusive;

    /// <summary>Open orders that still owe money, whenever they were placed.</summary>
    public static Expression<Func<EnrollmentOrder, bool>> Arrears()
        => o => (o.Status == EnrollmentOrderStatus.PendingPayment || o.Status == EnrollmentOrderStatus.PartiallyPaid) && o.PayableAmount > o.PaidAmount;
}

/// <summary>
/// Pairs with the rules above by returning an exclusive end, so a period built here never counts
/// the day after its last day twice.
/// </summary>
public static class EnrollmentFinanceRange
{
    /// <summary>
    /// Whole days from start to end: a missing start is the first of this month, a missing end is
    /// today, a reversed range is turned round.
    /// </summary>
    public static (DateTime Start, DateTime EndExclusive) Resolve(DateTime? start, DateTime? end, DateTime now)
    {
        // With no start and no end, and now at 15:00 on the 17th, the period starts at midnight on
        // the 1st of this month and ends at midnight on the 17th, before the end is moved on a
        // day.
        var from = (start ?? new DateTime(now.Year, now.Month, 1)).Date;
        var to = (end ?? now).Date;
        // A start on the 20th and an end on the 10th are swapped, giving the 10th through the
        // 20th.
        if (to < from)
        {
            (from, to) = (to, from);
        }
        // Adding one day makes the end date count in full: an end on the 17th gives an exclusive
        // end at midnight on the 18th.
        return (from, to.AddDays(1));
    }
}

public record EnrollmentFinanceFigures(int ReceivableOrderCount, decimal ReceivableAmount, int ReceivedCount, decimal ReceivedAmount,
    int ArrearsOrderCount, decimal ArrearsAmount, int RefundedCount, decimal RefundedAmount)
{
    /// <summary>
    /// Worked out each time it is read, not stored.
    /// </summary>
    public decimal NetAmount => ReceivedAmount - RefundedAmount;
}

public class EnrollmentFinanceMetrics : DomainService
{
    private readonly IRepository<EnrollmentOrder, Guid> _orderRepository;
    private readonly IRepository<EnrollmentPayment, Guid> _paymentRepository;
    private readonly IRepository<EnrollmentRefund, Guid> _refundRepository;

    public EnrollmentFinanceMetrics(IRepository<EnrollmentOrder, Guid> orderRepository, IRepository<EnrollmentPayment, Guid> paymentRepository,
        IRepository<EnrollmentRefund, Guid> refundRepository)
    {
        _orderRepository = orderRepository;
        _paymentRepository = paymentRepository;
        _refundRepository = refundRepository;
    }

    /// <summary>Receivable, received and refunded in the period; arrears as they stand now.</summary>
    public virtual async Task<EnrollmentFinanceFigures> ComputeAsync(DateTime start, DateTime endExclusive, CancellationToken cancellationToken = default)
    {
        // One order query feeds two filters: receivable is limited to the period, while arrears
        // uses no dates.
        var orders = await _orderRepository.GetQueryableAsync();
        var receivable = orders.Where(EnrollmentFinanceRules.Receivable(start, endExclusive));
        var arrears = orders.Where(EnrollmentFinanceRules.Arrears());
        var payments = (await _paymentRepository.GetQueryableAsync()).Where(EnrollmentFinanceRules.Received(start, endExclusive));
        var refunds = (await _refundRepository.GetQueryableAsync()).Where(EnrollmentFinanceRules.RefundSettled(start, endExclusive));
        // The eight figures come from eight separate queries, run one after another in the order
        // of the constructor's arguments.
        return new EnrollmentFinanceFigures(
            await AsyncExecuter.CountAsync(receivable, cancellationToken),
            await AsyncExecuter.SumAsync(receivable, o => o.PayableAmount, cancellationToken),
            await AsyncExecuter.CountAsync(payments, cancellationToken),
            await AsyncExecuter.SumAsync(payments, p => p.Amount, cancellationToken),
            await AsyncExecuter.CountAsync(arrears, cancellationToken),
            await AsyncExecuter.SumAsync(arrears, o => o.PayableAmount - o.PaidAmount, cancellationToken),
            await AsyncExecuter.CountAsync(refunds, cancellationToken),
            await AsyncExecuter.SumAsync(refunds, r => r.Amount, cancellationToken));
    }
}

/// <summary>The saved closing of one day: its totals and the issues its checks found.</summary>
public class EnrollmentDailyClosing : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    /// <summary>
    /// Stored as given; no time of day is stripped here.
    /// </summary>
    public virtual DateTime ClosingDate { get; protected set; }
    public virtual int OrderCount { get; protected set; }
    public virtual decimal ReceivableAmount { get; protected set; }
    public virtual int PaymentCount { get; protected set; }
    public virtual decimal ReceivedAmount { get; protected set; }
    public virtual int RefundCount { get; protected set; }
    public virtual decimal RefundedAmount { get; protected set; }
    public virtual decimal NetAmount { get; protected set; }
    public virtual int IssueCount { get; protected set; }
    public virtual EnrollmentClosingStatus Status { get; protected set; }
    public virtual string? IssueSummary { get; protected set; }
    public virtual DateTime ClosedTime { get; protected set; }
    public virtual Guid? ClosedById { get; protected set; }
    public virtual string? ClosedByName { get; protected set; }

    protected EnrollmentDailyClosing()
    {
    }

    /// <summary>
    /// The constructor fixes TenantId and ClosingDate, then hands everything else to Refresh, which
    /// can run again later to overwrite the totals of the same day.
    /// </summary>
    public EnrollmentDailyClosing(Guid id, Guid? tenantId, DateTime closingDate, int orderCount, decimal receivableAmount, int paymentCount,
        decimal receivedAmount, int refundCount, decimal refundedAmount, int issueCount, string? issueSummary, DateTime closedTime,
        Guid? operatorId, string? operatorName) : base(id)
    {
        TenantId = tenantId;
        ClosingDate = closingDate;
        Refresh(orderCount, receivableAmount, paymentCount, receivedAmount, refundCount, refundedAmount, issueCount, issueSummary,
            closedTime, operatorId, operatorName);
    }

    public virtual void Refresh(int orderCount, decimal receivableAmount, int paymentCount, decimal receivedAmount, int refundCount,
        decimal refundedAmount, int issueCount, string? issueSummary, DateTime closedTime, Guid? operatorId, string? operatorName)
    {
        OrderCount = orderCount;
        ReceivableAmount = receivableAmount;
        PaymentCount = paymentCount;
        ReceivedAmount = receivedAmount;
        RefundCount = refundCount;
        RefundedAmount = refundedAmount;
        // Stored as well as the amounts it comes from: received 500 and refunded 120 store 380.
        NetAmount = receivedAmount - refundedAmount;
        IssueCount = issueCount;
        // Any issue count other than zero gives HasIssues.
        Status = issueCount == 0 ? EnrollmentClosingStatus.Balanced : EnrollmentClosingStatus.HasIssues;
        IssueSummary = issueSummary;
        // Each Refresh replaces the closing time and the closer, so these show the latest run, not
        // the first.
        ClosedTime = closedTime;
        ClosedById = operatorId;
        ClosedByName = operatorName;
    }
}
