/*
 * An enrollment order placed for a student: one item per class (sessions and amount bought), the
 * payments taken on it and the amounts paid and refunded. Paid in full it becomes Paid, and the
 * enrollments are then made from its items.
 */
using Volo.Abp;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

public class EnrollmentOrder : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string OrderNo { get; protected set; } = null!;
    public virtual Guid StudentId { get; protected set; }
    public virtual string StudentName { get; protected set; } = null!;
    /// <summary>The client-side user the order was placed for (null at the counter).</summary>
    public virtual Guid? GuardianUserId { get; protected set; }
    public virtual decimal ListAmount { get; protected set; }
    public virtual decimal DiscountAmount { get; protected set; }
    public virtual decimal PayableAmount { get; protected set; }
    public virtual decimal PaidAmount { get; protected set; }
    public virtual decimal RefundedAmount { get; protected set; }
    public virtual EnrollmentOrderStatus Status { get; protected set; }
    public virtual EnrollmentOrderSource Source { get; protected set; }
    public virtual EnrollmentPayMethod? PayMethod { get; protected set; }
    /// <summary>Payment deadline: a pending order past it is closed by the order-close job.</summary>
    public virtual DateTime ExpireTime { get; protected set; }
    public virtual DateTime? PaidTime { get; protected set; }
    public virtual string? CancelReason { get; protected set; }
    public virtual DateTime? ValidTo { get; protected set; }
    public virtual string? Remark { get; protected set; }
    public virtual List<EnrollmentOrderItem> Items { get; protected set; } = new();
    public virtual List<EnrollmentPayment> Payments { get; protected set; } = new();

    /// <summary>Still owes money and open: pending or partly paid.</summary>
    public virtual bool IsPayable => Status is EnrollmentOrderStatus.PendingPayment or EnrollmentOrderStatus.PartiallyPaid;

    /// <summary>Was paid in full (whatever was refunded since).</summary>
    public virtual bool IsFullyPaid => Status is EnrollmentOrderStatus.Paid or EnrollmentOrderStatus.RefundPending
        or EnrollmentOrderStatus.Refunded or EnrollmentOrderStatus.FullyRefunded;

    protected EnrollmentOrder()
    {
    }

    public EnrollmentOrder(Guid id, Guid? tenantId, string orderNo, Guid studentId, string studentName, Guid? guardianUserId,
        EnrollmentOrderSource source, DateTime expireTime, DateTime? validTo, string? remark) : base(id)
    {
        TenantId = tenantId;
        OrderNo = orderNo;
        StudentId = studentId;
        StudentName = studentName;
        GuardianUserId = guardianUserId;
        Source = source;
        ExpireTime = expireTime;
        ValidTo = validTo;
        Remark = remark;
        Status = EnrollmentOrderStatus.PendingPayment;
    }

    public virtual void AddItem(Guid itemId, CourseClass courseClass, CourseBillingType billingType, int sessions, decimal amount)
    {
        Items.Add(new EnrollmentOrderItem(itemId, Id, courseClass.Id, courseClass.Name, courseClass.CourseId, courseClass.CourseName,
            billingType, sessions, amount));
        ListAmount += amount;
        PayableAmount = ListAmount - DiscountAmount;
    }

    /// <summary>Records a payment; returns whether it brought the order to Paid.</summary>
    public virtual bool AddPayment(Guid paymentId, decimal amount, EnrollmentPayMethod method, string? voucherNo, Guid? operatorUserId,
        string? operatorName, DateTime payTime, string? remark = null)
    {
        if (!IsPayable)
        {
            throw new BusinessException("RenraTia:Education:OrderNotPayable").WithData("orderNo", OrderNo).WithData("status", Status.ToString());
        }
        Payments.Add(new EnrollmentPayment(paymentId, TenantId, Id, amount, method, voucherNo, operatorUserId, operatorName, payTime, remark));
        PaidAmount += amount;
        PayMethod = method;
        if (PaidAmount < PayableAmount)
        {
            Status = EnrollmentOrderStatus.PartiallyPaid;
            return false;
        }
        Status = EnrollmentOrderStatus.Paid;
        PaidTime = payTime;
        return true;
    }

    /// <summary>Closes an open order (by staff, or when it expired unpaid).</summary>
    public virtual void Cancel(string? reason, DateTime now)
    {
        if (!IsPayable)
        {
            throw new BusinessException("RenraTia:Education:OrderNotCancellable").WithData("orderNo", OrderNo).WithData("status", Status.ToString());
        }
        Status = EnrollmentOrderStatus.Closed;
        CancelReason = reason;
    }

    /// <summary>Books a refund paid out: refunded up to what was paid, the order is fully refunded.</summary>
    public virtual void Refund(decimal amount)
    {
        RefundedAmount += amount;
        Status = RefundedAmount >= PaidAmount ? EnrollmentOrderStatus.FullyRefunded : EnrollmentOrderStatus.Refunded;
    }
}

/// <summary>One class bought on an order; EnrollmentId is set once its enrollment is made.</summary>
public class EnrollmentOrderItem : Entity<Guid>
{
    public virtual Guid OrderId { get; protected set; }
    public virtual Guid ClassId { get; protected set; }
    public virtual string ClassName { get; protected set; } = null!;
    public virtual Guid CourseId { get; protected set; }
    public virtual string CourseName { get; protected set; } = null!;
    public virtual CourseBillingType BillingType { get; protected set; }
    public virtual int Sessions { get; protected set; }
    public virtual decimal UnitPrice { get; protected set; }
    public virtual decimal Amount { get; protected set; }
    public virtual Guid? EnrollmentId { get; protected set; }

    protected EnrollmentOrderItem()
    {
    }

    public EnrollmentOrderItem(Guid id, Guid orderId, Guid classId, string className, Guid courseId, string courseName,
        CourseBillingType billingType, int sessions, decimal amount) : base(id)
    {
        OrderId = orderId;
        ClassId = classId;
        ClassName = className;
        CourseId = courseId;
        CourseName = courseName;
        BillingType = billingType;
        Sessions = sessions;
        Amount = amount;
        UnitPrice = sessions > 0 ? decimal.Round(amount / sessions, 2, MidpointRounding.AwayFromZero) : amount;
    }

    public virtual void SetEnrollment(Guid enrollmentId) => EnrollmentId = enrollmentId;
}

/// <summary>Money taken on an order (cash at the counter, a manual confirmation or a gateway notice).</summary>
public class EnrollmentPayment : Entity<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid OrderId { get; protected set; }
    public virtual decimal Amount { get; protected set; }
    public virtual EnrollmentPayMethod Method { get; protected set; }
    public virtual string? ExternalTransactionId { get; protected set; }
    public virtual Guid? OperatorUserId { get; protected set; }
    public virtual string? OperatorName { get; protected set; }
    public virtual DateTime PaidTime { get; protected set; }
    public virtual string? Remark { get; protected set; }

    protected EnrollmentPayment()
    {
    }

    public EnrollmentPayment(Guid id, Guid? tenantId, Guid orderId, decimal amount, EnrollmentPayMethod method, string? externalTransactionId,
        Guid? operatorUserId, string? operatorName, DateTime paidTime, string? remark) : base(id)
    {
        TenantId = tenantId;
        OrderId = orderId;
        Amount = amount;
        Method = method;
        ExternalTransactionId = externalTransactionId;
        OperatorUserId = operatorUserId;
        OperatorName = operatorName;
        PaidTime = paidTime;
        Remark = remark;
    }
}
