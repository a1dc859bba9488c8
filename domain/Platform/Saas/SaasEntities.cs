/*
 * SaaS billing model: editions (plans with quotas, price and trial days), a tenant's subscription
 * to an edition, the subscription orders a tenant pays for, and the monthly billing statement.
 */
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Saas;

/// <summary>
/// Expiry is not a status. An Active subscription past its EndTime is told apart only by
/// IsEffective.
/// </summary>
public enum TenantSubscriptionStatus
{
    Active = 0,
    Cancelled = 1
}

/// <summary>
/// Cancel and MarkPaid both require Pending. An order therefore leaves Pending once and can be
/// neither paid after cancelling nor paid twice.
/// </summary>
public enum SubscriptionOrderStatus
{
    Pending = 0,
    Paid = 1,
    Cancelled = 2,
    Refunded = 3
}

/// <summary>
/// Rebuild sets Generated, MarkSent sets Sent and MarkFailed sets Failed.
/// </summary>
public enum BillingStatementStatus
{
    Generated = 0,
    Sent = 1,
    Failed = 2
}

/// <summary>A plan of the platform (host only); a limit of 0 means unlimited.</summary>
public class TenantEdition : CreationAuditedAggregateRoot<Guid>
{
    /// <summary>
    /// Stored trimmed and lower-case by Update, or as an empty string when no code was given.
    /// </summary>
    public virtual string Code { get; protected set; } = null!;
    public virtual string Name { get; protected set; } = null!;
    public virtual string? Description { get; protected set; }
    public virtual int MaxUsers { get; protected set; }
    public virtual int MaxStorageMb { get; protected set; }
    public virtual int MaxTextbooks { get; protected set; }
    public virtual int MaxOrganizationUnits { get; protected set; }
    /// <summary>
    /// Copied into each order when the order is created, so a later price change does not alter
    /// existing orders.
    /// </summary>
    public virtual decimal MonthlyPrice { get; protected set; }
    public virtual int TrialDays { get; protected set; }
    public virtual bool IsActive { get; protected set; }
    public virtual int Sort { get; protected set; }

    protected TenantEdition()
    {
    }

    /// <summary>
    /// Every field is set through Update, so new and edited editions are normalized the same way.
    /// </summary>
    public TenantEdition(Guid id, string? code, string name, int maxUsers, int maxStorageMb, int maxTextbooks,
        int maxOrganizationUnits, decimal monthlyPrice, int trialDays, string? description, bool isActive, int sort) : base(id)
    {
        Update(code, name, maxUsers, maxStorageMb, maxTextbooks, maxOrganizationUnits, monthlyPrice, trialDays, description, isActive, sort);
    }

    /// <summary>The code is stored trimmed and lower-cased, as the uniqueness check compares it.</summary>
    public void Update(string? code, string name, int maxUsers, int maxStorageMb, int maxTextbooks,
        int maxOrganizationUnits, decimal monthlyPrice, int trialDays, string? description, bool isActive, int sort)
    {
        // For example, "  Pro " is stored as "pro".
        Code = (code ?? string.Empty).Trim().ToLowerInvariant();
        Name = name;
        MaxUsers = maxUsers;
        MaxStorageMb = maxStorageMb;
        MaxTextbooks = maxTextbooks;
        MaxOrganizationUnits = maxOrganizationUnits;
        MonthlyPrice = monthlyPrice;
        TrialDays = trialDays;
        Description = description;
        IsActive = isActive;
        Sort = sort;
    }
}

public class TenantSubscription : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Nullable because IMultiTenant requires it. The public constructor always sets it.
    /// </summary>
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid EditionId { get; protected set; }
    public virtual DateTime StartTime { get; protected set; }
    /// <summary>Null: no end.</summary>
    public virtual DateTime? EndTime { get; protected set; }
    public virtual bool IsTrial { get; protected set; }
    public virtual TenantSubscriptionStatus Status { get; protected set; }
    public virtual string? Remark { get; protected set; }

    protected TenantSubscription()
    {
    }

    /// <summary>
    /// Goes through Renew, so a new subscription starts Active.
    /// </summary>
    public TenantSubscription(Guid id, Guid tenantId, Guid editionId, DateTime startTime, DateTime? endTime, bool isTrial, string? remark) : base(id)
    {
        TenantId = tenantId;
        EditionId = editionId;
        Renew(startTime, endTime, isTrial);
        Remark = remark;
    }

    /// <summary>
    /// Changes only the edition; dates and status stay as they are.
    /// </summary>
    public void ChangeEdition(Guid editionId) => EditionId = editionId;

    /// <summary>
    /// Overwrites start, end and trial flag together and makes the subscription Active again, even
    /// after Cancel.
    /// </summary>
    public void Renew(DateTime startTime, DateTime? endTime, bool isTrial)
    {
        StartTime = startTime;
        EndTime = endTime;
        IsTrial = isTrial;
        Status = TenantSubscriptionStatus.Active;
    }

    public void Annotate(string? remark) => Remark = remark;

    public void Cancel() => Status = TenantSubscriptionStatus.Cancelled;

    /// <summary>
    /// The end is inclusive: with EndTime equal to now the subscription is still effective. A null
    /// end never expires. A cancelled subscription is never effective.
    /// </summary>
    public bool IsEffective(DateTime now) => Status == TenantSubscriptionStatus.Active && (EndTime == null || EndTime >= now);

    /// <summary>Calendar days left until the end day (0 on the last day and after it); -1 without an end.</summary>
    public int RemainingDays(DateTime now) => EndTime == null ? -1 : Math.Max(0, (EndTime.Value.Date - now.Date).Days);
}

public class TenantSubscriptionOrder : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string OrderNo { get; protected set; } = null!;
    public virtual Guid EditionId { get; protected set; }
    /// <summary>
    /// Code and name are copied from the edition when the order is made, so the order keeps them if
    /// the edition is renamed.
    /// </summary>
    public virtual string? EditionCode { get; protected set; }
    public virtual string EditionName { get; protected set; } = null!;
    public virtual int Months { get; protected set; }
    /// <summary>
    /// Unit price and list amount are fixed at creation; a monthly price of 99 for 3 months gives
    /// Amount 297. PaidAmount is set only by MarkPaid and is not compared with Amount here.
    /// </summary>
    public virtual decimal UnitPrice { get; protected set; }
    public virtual decimal Amount { get; protected set; }
    public virtual decimal PaidAmount { get; protected set; }
    public virtual SubscriptionOrderStatus Status { get; protected set; }
    public virtual string? PaymentMethod { get; protected set; }
    public virtual string? ExternalOrderNo { get; protected set; }
    public virtual DateTime? PaidTime { get; protected set; }
    public virtual DateTime PeriodStart { get; protected set; }
    /// <summary>
    /// Always PeriodStart plus Months, recomputed by SetPeriod whenever the start changes.
    /// </summary>
    public virtual DateTime PeriodEnd { get; protected set; }
    public virtual string? Remark { get; protected set; }
    public virtual string? CancelReason { get; protected set; }

    public bool IsPaid => Status == SubscriptionOrderStatus.Paid;
    public bool IsPending => Status == SubscriptionOrderStatus.Pending;

    protected TenantSubscriptionOrder()
    {
    }

    public TenantSubscriptionOrder(Guid id, Guid tenantId, string orderNo, TenantEdition edition, int months,
        DateTime periodStart, string? remark) : base(id)
    {
        TenantId = tenantId;
        OrderNo = orderNo;
        EditionId = edition.Id;
        EditionCode = edition.Code;
        EditionName = edition.Name;
        Months = months;
        UnitPrice = edition.MonthlyPrice;
        Amount = edition.MonthlyPrice * months;
        SetPeriod(periodStart);
        Remark = remark;
    }

    public void Annotate(string? remark) => Remark = remark;

    /// <summary>
    /// Throws OrderNotPending unless the order is still Pending.
    /// </summary>
    public void Cancel(string reason)
    {
        EnsurePending();
        Status = SubscriptionOrderStatus.Cancelled;
        CancelReason = reason;
    }

    /// <summary>Records the payment; the service period starts at <paramref name="periodStart"/>.</summary>
    public void MarkPaid(decimal paidAmount, string paymentMethod, string? externalOrderNo, DateTime paidTime, DateTime periodStart)
    {
        // Checked first, so a paid, cancelled or refunded order throws before any field changes. A
        // second payment confirmation therefore fails.
        EnsurePending();
        Status = SubscriptionOrderStatus.Paid;
        PaidAmount = paidAmount;
        PaymentMethod = paymentMethod;
        ExternalOrderNo = externalOrderNo;
        PaidTime = paidTime;
        // The period is recomputed from the start given at payment and replaces the one set at
        // creation.
        SetPeriod(periodStart);
    }

    private void SetPeriod(DateTime periodStart)
    {
        PeriodStart = periodStart;
        // AddMonths keeps the day where it can and otherwise uses the last day of the target
        // month. A start on the 31st plus one month therefore ends on the last day of a shorter
        // month.
        PeriodEnd = periodStart.AddMonths(Months);
    }

    private void EnsurePending()
    {
        if (!IsPending)
        {
            throw new BusinessException("RenraTia:Saas:OrderNotPending").WithData("orderNo", OrderNo);
        }
    }
}

public class BillingStatement : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    /// <summary>yyyy-MM</summary>
    public virtual string PeriodMonth { get; protected set; } = null!;
    public virtual BillingStatementStatus Status { get; protected set; }
    public virtual int OrderCount { get; protected set; }
    public virtual decimal PaidAmount { get; protected set; }
    public virtual decimal DiscountAmount { get; protected set; }
    public virtual decimal InvoiceAmount { get; protected set; }
    public virtual string? EditionName { get; protected set; }
    public virtual DateTime? SubscriptionEndTime { get; protected set; }
    /// <summary>Order numbers, comma separated.</summary>
    public virtual string? OrderNos { get; protected set; }
    public virtual string? Receiver { get; protected set; }
    public virtual DateTime? SentTime { get; protected set; }
    public virtual string? FailReason { get; protected set; }

    protected BillingStatement()
    {
    }

    public BillingStatement(Guid id, Guid tenantId, string periodMonth) : base(id)
    {
        TenantId = tenantId;
        PeriodMonth = periodMonth;
    }

    /// <summary>
    /// Replaces all figures, resets the status to Generated even for a statement already Sent, and
    /// clears FailReason. Receiver and SentTime from an earlier send are kept.
    /// </summary>
    public void Rebuild(int orderCount, decimal paidAmount, decimal discountAmount, decimal invoiceAmount,
        string? editionName, DateTime? subscriptionEndTime, IEnumerable<string> orderNos)
    {
        OrderCount = orderCount;
        PaidAmount = paidAmount;
        DiscountAmount = discountAmount;
        InvoiceAmount = invoiceAmount;
        EditionName = editionName;
        SubscriptionEndTime = subscriptionEndTime;
        // An empty sequence stores an empty string, not null.
        OrderNos = string.Join(",", orderNos);
        Status = BillingStatementStatus.Generated;
        FailReason = null;
    }

    /// <summary>
    /// Applies in any status, including Sent.
    /// </summary>
    public void MarkFailed(string? reason)
    {
        Status = BillingStatementStatus.Failed;
        FailReason = reason;
    }

    /// <summary>False when the statement was already sent.</summary>
    public bool MarkSent(string receiver, DateTime time)
    {
        // A repeated send leaves the receiver and time untouched and returns false.
        if (Status == BillingStatementStatus.Sent)
        {
            return false;
        }

        Status = BillingStatementStatus.Sent;
        Receiver = receiver;
        SentTime = time;
        FailReason = null;
        return true;
    }
}
