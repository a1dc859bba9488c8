/*
 * A refund asked on a paid enrollment order: the amount to pay back and the sessions to take back.
 * It waits for its review ticket; approval pays it out (Refunded), rejection or withdrawal closes
 * it (Rejected).
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// Amount and SessionsToRevoke are stored without checks here;
/// EnrollmentRefundManager.CreateRefundAsync checks them against what the order still has before
/// building the refund.
/// </summary>
public class EnrollmentRefund : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid OrderId { get; protected set; }
    public virtual string RefundNo { get; protected set; } = null!;
    public virtual EnrollmentRefundMode Mode { get; protected set; }
    public virtual decimal Amount { get; protected set; }
    public virtual int SessionsToRevoke { get; protected set; }
    public virtual EnrollmentRefundStatus Status { get; protected set; }
    public virtual string Reason { get; protected set; } = null!;
    public virtual DateTime? RefundedTime { get; protected set; }
    public virtual Guid? OperatorUserId { get; protected set; }
    public virtual string? OperatorName { get; protected set; }
    public virtual string? Remark { get; protected set; }
    public virtual string? ReviewTicketNo { get; protected set; }

    protected EnrollmentRefund()
    {
    }

    public EnrollmentRefund(Guid id, Guid? tenantId, Guid orderId, string refundNo, EnrollmentRefundMode mode, decimal amount,
        int sessionsToRevoke, string reason, Guid? operatorUserId, string? operatorName) : base(id)
    {
        TenantId = tenantId;
        OrderId = orderId;
        RefundNo = refundNo;
        Mode = mode;
        Amount = amount;
        SessionsToRevoke = sessionsToRevoke;
        Reason = reason;
        OperatorUserId = operatorUserId;
        OperatorName = operatorName;
        // While it stays PendingReview, this refund's amount and sessions are subtracted from what
        // later refund requests on the same order may take.
        Status = EnrollmentRefundStatus.PendingReview;
    }

    /// <summary>
    /// Only the ticket number is recorded and the status stays PendingReview, so ExecuteRefundAsync
    /// can still pay the refund out.
    /// </summary>
    public virtual void MarkSubmitted(string ticketNo) => ReviewTicketNo = ticketNo;

    public virtual void MarkRejected(string ticketNo, DateTime now)
    {
        ReviewTicketNo = ticketNo;
        // Leaving PendingReview releases the amount and sessions this refund held for new
        // requests, and makes ExecuteRefundAsync skip it.
        Status = EnrollmentRefundStatus.Rejected;
    }

    public virtual void MarkRefunded(string ticketNo, DateTime now)
    {
        ReviewTicketNo = ticketNo;
        // ExecuteRefundAsync sets this only after it has booked the amount on the order and taken
        // sessions from the enrollments, so a repeat call returns early.
        Status = EnrollmentRefundStatus.Refunded;
        RefundedTime = now;
    }
}
