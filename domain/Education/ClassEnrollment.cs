/*
 * A student's place in a class with its purchased and remaining balance (sessions and amount).
 */
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// Remaining balances start equal to the purchased ones and move only through AdjustSessions,
/// AdjustAmount, Consume and ClearForExpiry; no method here changes the purchased values. Suspend,
/// Resume and Withdraw change status through MoveTo, which checks where the enrollment stands.
/// </summary>
public class ClassEnrollment : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid StudentId { get; protected set; }
    public virtual string StudentName { get; protected set; } = null!;
    public virtual Guid ClassId { get; protected set; }
    public virtual string ClassName { get; protected set; } = null!;
    public virtual Guid? OrderId { get; protected set; }
    public virtual string? OrderNo { get; protected set; }
    public virtual EnrollmentStatus Status { get; protected set; }
    public virtual CourseBillingType BillingType { get; protected set; }
    public virtual int PurchasedSessions { get; protected set; }
    public virtual int RemainingSessions { get; protected set; }
    public virtual decimal PurchasedAmount { get; protected set; }
    public virtual decimal RemainingAmount { get; protected set; }
    public virtual DateTime ValidFrom { get; protected set; }
    public virtual DateTime? ValidTo { get; protected set; }
    public virtual DateTime? ExitTime { get; protected set; }
    public virtual string? Remark { get; protected set; }

    protected ClassEnrollment()
    {
    }

    public ClassEnrollment(Guid id, Guid? tenantId, Guid studentId, string studentName, Guid classId, string className,
        Guid? orderId, string? orderNo, CourseBillingType billingType, int purchasedSessions, decimal purchasedAmount,
        DateTime validFrom, DateTime? validTo, string? remark) : base(id)
    {
        TenantId = tenantId;
        StudentId = studentId;
        StudentName = studentName;
        ClassId = classId;
        ClassName = className;
        OrderId = orderId;
        OrderNo = orderNo;
        BillingType = billingType;
        // Each chained assignment gives the purchased and remaining balances the same starting
        // value.
        PurchasedSessions = RemainingSessions = purchasedSessions;
        PurchasedAmount = RemainingAmount = purchasedAmount;
        ValidFrom = validFrom;
        ValidTo = validTo;
        Remark = remark;
        Status = EnrollmentStatus.Active;
    }

    /// <summary>
    /// Sets Completed directly, without going through MoveTo, so it succeeds from any status.
    /// </summary>
    public virtual void Complete() => Status = EnrollmentStatus.Completed;

    /// <summary>
    /// Only an Active enrollment can be suspended, and only a Suspended one resumed; any other
    /// status throws.
    /// </summary>
    public virtual void Suspend() => MoveTo(EnrollmentStatus.Suspended, EnrollmentStatus.Active);

    public virtual void Resume() => MoveTo(EnrollmentStatus.Active, EnrollmentStatus.Suspended);

    public virtual void Withdraw()
    {
        // Throws for Completed or Withdrawn before ExitTime is touched, so a failed withdrawal
        // leaves the exit time unchanged.
        MoveTo(EnrollmentStatus.Withdrawn, EnrollmentStatus.Applied, EnrollmentStatus.Active, EnrollmentStatus.Suspended);
        ExitTime = DateTime.Now;
    }

    /// <summary>Adds to (or, negative, takes from) the session balance.</summary>
    public virtual void AdjustSessions(int delta) => RemainingSessions += delta;

    /// <summary>Adds to (or, negative, takes from) the amount balance.</summary>
    public virtual void AdjustAmount(decimal delta) => RemainingAmount += delta;

    /// <summary>Takes one lesson's deduction from the balances (they may go below zero).</summary>
    public virtual void Consume(int sessions, decimal amount)
    {
        // There is no floor: taking 2 sessions from 1 leaves -1.
        RemainingSessions -= sessions;
        RemainingAmount -= amount;
    }

    /// <summary>Zeroes what is left of an expired balance and returns what was cleared.</summary>
    public virtual (int Sessions, decimal Amount) ClearForExpiry()
    {
        // Only positive balances are cleared. Example: 5 sessions and an amount of -20 give (5,
        // 0); the balances become 0 and -20, and a debt is left as it stands.
        var cleared = (Math.Max(0, RemainingSessions), Math.Max(0m, RemainingAmount));
        RemainingSessions -= cleared.Item1;
        RemainingAmount -= cleared.Item2;
        return cleared;
    }

    /// <summary>
    /// Throws a BusinessException carrying the student name, the current status and the target
    /// status; on failure the status is left unchanged.
    /// </summary>
    private void MoveTo(EnrollmentStatus target, params EnrollmentStatus[] from)
    {
        if (!from.Contains(Status))
        {
            throw new BusinessException("RenraTia:Education:EnrollmentStatusInvalid")
                .WithData("studentName", StudentName).WithData("status", Status.ToString()).WithData("target", target.ToString());
        }
        Status = target;
    }
}
