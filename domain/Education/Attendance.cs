/*
 * What a lesson's attendance leaves behind: a record per student, a consumption log for every
 * change of an enrollment's balance, and manual adjustments that wait for review.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// Each record keeps its own copies of the class and student names, and every property has a
/// protected setter that no method here changes, so a record stays exactly as it was constructed.
/// </summary>
public class AttendanceRecord : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid LessonId { get; protected set; }
    public virtual DateTime LessonDate { get; protected set; }
    public virtual Guid ClassId { get; protected set; }
    public virtual string ClassName { get; protected set; } = null!;
    public virtual Guid StudentId { get; protected set; }
    public virtual string StudentName { get; protected set; } = null!;
    public virtual Guid EnrollmentId { get; protected set; }
    public virtual AttendanceStatus Status { get; protected set; }
    /// <summary>
    /// The charge this attendance took, stored as passed in; nothing here checks the sign or ties
    /// it to the status, so a status that was not charged is stored with whatever values the caller
    /// gives.
    /// </summary>
    public virtual int ConsumedSessions { get; protected set; }
    public virtual decimal ConsumedAmount { get; protected set; }
    public virtual string? Remark { get; protected set; }

    /// <summary>
    /// Parameterless constructor for the ORM to materialise stored rows; application code uses the
    /// full constructor.
    /// </summary>
    protected AttendanceRecord()
    {
    }

    /// <summary>
    /// Copies every argument as given, with no checks; the non-nullable name properties accept
    /// whatever the caller passes.
    /// </summary>
    public AttendanceRecord(Guid id, Guid? tenantId, Guid lessonId, DateTime lessonDate, Guid classId, string className,
        Guid studentId, string studentName, Guid enrollmentId, AttendanceStatus status, int consumedSessions,
        decimal consumedAmount, string? remark) : base(id)
    {
        TenantId = tenantId;
        LessonId = lessonId;
        LessonDate = lessonDate;
        ClassId = classId;
        ClassName = className;
        StudentId = studentId;
        StudentName = studentName;
        EnrollmentId = enrollmentId;
        Status = status;
        ConsumedSessions = consumedSessions;
        ConsumedAmount = consumedAmount;
        Remark = remark;
    }
}

/// <summary>One change of an enrollment's balance (negative deltas are deductions) and the balance after it.</summary>
public class ConsumptionLog : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid EnrollmentId { get; protected set; }
    public virtual Guid StudentId { get; protected set; }
    public virtual string StudentName { get; protected set; } = null!;
    public virtual Guid ClassId { get; protected set; }
    public virtual string ClassName { get; protected set; } = null!;
    /// <summary>
    /// Both lesson fields are nullable and the constructor accepts null for them, so entries of any
    /// type can be logged with or without a lesson.
    /// </summary>
    public virtual Guid? LessonId { get; protected set; }
    public virtual string? LessonNo { get; protected set; }
    public virtual ConsumptionLogType Type { get; protected set; }
    public virtual int SessionsDelta { get; protected set; }
    public virtual decimal AmountDelta { get; protected set; }
    public virtual int BalanceAfterSessions { get; protected set; }
    public virtual decimal BalanceAfterAmount { get; protected set; }
    public virtual string? Remark { get; protected set; }

    protected ConsumptionLog()
    {
    }

    /// <summary>
    /// The remark is optional and defaults to null; every other field must be supplied.
    /// </summary>
    public ConsumptionLog(Guid id, Guid? tenantId, Guid enrollmentId, Guid studentId, string studentName, Guid classId,
        string className, Guid? lessonId, string? lessonNo, ConsumptionLogType type, int sessionsDelta, decimal amountDelta,
        int balanceAfterSessions, decimal balanceAfterAmount, string? remark = null) : base(id)
    {
        TenantId = tenantId;
        EnrollmentId = enrollmentId;
        StudentId = studentId;
        StudentName = studentName;
        ClassId = classId;
        ClassName = className;
        LessonId = lessonId;
        LessonNo = lessonNo;
        Type = type;
        SessionsDelta = sessionsDelta;
        AmountDelta = amountDelta;
        BalanceAfterSessions = balanceAfterSessions;
        BalanceAfterAmount = balanceAfterAmount;
        Remark = remark;
    }
}

/// <summary>A manual change of a balance asked for review; applied when its ticket is approved.</summary>
public class ConsumptionAdjustRequest : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string RequestNo { get; protected set; } = null!;
    public virtual Guid EnrollmentId { get; protected set; }
    public virtual Guid StudentId { get; protected set; }
    public virtual string StudentName { get; protected set; } = null!;
    public virtual Guid ClassId { get; protected set; }
    public virtual string ClassName { get; protected set; } = null!;
    public virtual int SessionsDelta { get; protected set; }
    public virtual decimal AmountDelta { get; protected set; }
    public virtual string? Remark { get; protected set; }
    public virtual ConsumptionAdjustStatus Status { get; protected set; }
    /// <summary>
    /// First set by MarkSubmitted, then overwritten by whichever completion runs; MarkCancelled
    /// passes the current value back in, so cancelling keeps it.
    /// </summary>
    public virtual string? ReviewTicketNo { get; protected set; }
    public virtual DateTime? CompletedTime { get; protected set; }

    protected ConsumptionAdjustRequest()
    {
    }

    public ConsumptionAdjustRequest(Guid id, Guid? tenantId, string requestNo, Guid enrollmentId, Guid studentId,
        string studentName, Guid classId, string className, int sessionsDelta, decimal amountDelta, string? remark) : base(id)
    {
        TenantId = tenantId;
        RequestNo = requestNo;
        EnrollmentId = enrollmentId;
        StudentId = studentId;
        StudentName = studentName;
        ClassId = classId;
        ClassName = className;
        SessionsDelta = sessionsDelta;
        AmountDelta = amountDelta;
        Remark = remark;
        Status = ConsumptionAdjustStatus.Pending;
    }

    /// <summary>
    /// Sets only the ticket number and works in any status; the status itself stays as it is.
    /// </summary>
    public virtual void MarkSubmitted(string ticketNo) => ReviewTicketNo = ticketNo;

    /// <summary>False when the request no longer waits for review (nothing changes).</summary>
    public virtual bool MarkApproved(string ticketNo, DateTime now) => Complete(ConsumptionAdjustStatus.Approved, ticketNo, now);

    /// <summary>
    /// Same gate as approval: it returns false and changes nothing unless the request is still
    /// Pending.
    /// </summary>
    public virtual bool MarkRejected(string ticketNo, DateTime now) => Complete(ConsumptionAdjustStatus.Rejected, ticketNo, now);

    /// <summary>
    /// Discards the result of Complete, so cancelling a request that is already approved, rejected
    /// or cancelled does nothing and the caller gets no sign of it.
    /// </summary>
    public virtual void MarkCancelled(DateTime now) => Complete(ConsumptionAdjustStatus.Cancelled, ReviewTicketNo, now);

    /// <summary>
    /// The single gate for every final state. Example: once approved, a later MarkRejected returns
    /// false, the status stays Approved and CompletedTime keeps the approval time.
    /// </summary>
    private bool Complete(ConsumptionAdjustStatus status, string? ticketNo, DateTime now)
    {
        if (Status != ConsumptionAdjustStatus.Pending)
        {
            return false;
        }
        Status = status;
        ReviewTicketNo = ticketNo;
        CompletedTime = now;
        return true;
    }
}
