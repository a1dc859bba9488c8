/*
 * A student's leave from a class over a range of days, decided through the approval steps copied
 * from the chain when it was asked (none: one approval decides it).
 */
using RenraTia.Education.Approval;
using Volo.Abp;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// Holds one leave request and its approval state. Status starts Pending, and only Approve, Reject
/// or Cancel move it away from Pending. Each of those, and Update and AdvanceStep, first checks
/// that the request is still Pending, so a decided or cancelled leave can no longer change.
/// </summary>
public class StudentLeave : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid StudentId { get; protected set; }
    public virtual string StudentName { get; protected set; } = null!;
    public virtual Guid ClassId { get; protected set; }
    public virtual string ClassName { get; protected set; } = null!;
    public virtual Guid EnrollmentId { get; protected set; }
    public virtual DateTime FromDate { get; protected set; }
    public virtual DateTime ToDate { get; protected set; }
    public virtual string Reason { get; protected set; } = null!;
    public virtual StudentLeaveStatus Status { get; protected set; }
    /// <summary>The last decision's signer, time and remark.</summary>
    public virtual Guid? ApproverUserId { get; protected set; }
    public virtual string? ApproverUserName { get; protected set; }
    public virtual DateTime? ApproveTime { get; protected set; }
    public virtual string? ApproverRemark { get; protected set; }
    /// <summary>
    /// This is the zero-based position of the approval step that decides next. It is set to 0 by
    /// StartApproval and raised by one on each AdvanceStep.
    /// </summary>
    public virtual int CurrentStepIndex { get; protected set; }
    /// <summary>
    /// This is the number of steps copied when approval started. It stays 0 if StartApproval is
    /// never called.
    /// </summary>
    public virtual int TotalSteps { get; protected set; }
    public virtual DateTime? CancelTime { get; protected set; }

    /// <summary>
    /// Example: with TotalSteps 3, the last step is at index 2 (2 &gt;= 2). With TotalSteps 0, the
    /// check is 0 &gt;= -1, which is true, so the first decision is already the last one.
    /// </summary>
    public virtual bool IsLastApprovalStep => CurrentStepIndex >= TotalSteps - 1;

    protected StudentLeave()
    {
    }

    public StudentLeave(Guid id, Guid? tenantId, Guid studentId, string studentName, Guid classId, string className,
        Guid enrollmentId, DateTime fromDate, DateTime toDate, string reason) : base(id)
    {
        TenantId = tenantId;
        StudentId = studentId;
        StudentName = studentName;
        ClassId = classId;
        ClassName = className;
        EnrollmentId = enrollmentId;
        FromDate = fromDate;
        ToDate = toDate;
        Reason = reason;
        // A new request is always Pending, so it can be edited, cancelled or decided right away.
        Status = StudentLeaveStatus.Pending;
    }

    /// <summary>
    /// There is no Pending check here. Calling it again resets the position to the first step,
    /// whatever had been passed before.
    /// </summary>
    public virtual void StartApproval(int totalSteps)
    {
        TotalSteps = totalSteps;
        CurrentStepIndex = 0;
    }

    /// <summary>
    /// Dates and reason can change only while the request is Pending. Otherwise EnsurePending
    /// throws.
    /// </summary>
    public virtual void Update(DateTime fromDate, DateTime toDate, string reason)
    {
        EnsurePending();
        FromDate = fromDate;
        ToDate = toDate;
        Reason = reason;
    }

    /// <summary>
    /// This is the final approval. It records the signer through Decide, then closes the request as
    /// Approved.
    /// </summary>
    public virtual void Approve(Guid userId, string userName, string? remark, DateTime now)
    {
        Decide(userId, userName, remark, now);
        Status = StudentLeaveStatus.Approved;
    }

    /// <summary>The current step is passed; the next one decides.</summary>
    public virtual void AdvanceStep(Guid userId, string userName, string? remark, DateTime now)
    {
        // The signer is recorded on the leave itself as the last decision, but Status stays
        // Pending.
        Decide(userId, userName, remark, now);
        // Only the position moves. Nothing here compares CurrentStepIndex with TotalSteps.
        CurrentStepIndex++;
    }

    public virtual void Reject(Guid userId, string userName, string? remark, DateTime now)
    {
        Decide(userId, userName, remark, now);
        // A rejection ends the request at whichever step it happens.
        Status = StudentLeaveStatus.Rejected;
    }

    public virtual void Cancel(DateTime now)
    {
        // Only a Pending request can be cancelled. CancelTime is stored apart from the approver
        // fields, which keep the last decision.
        EnsurePending();
        Status = StudentLeaveStatus.Cancelled;
        CancelTime = now;
    }

    /// <summary>
    /// Each call overwrites the approver fields, so after several steps they hold only the latest
    /// signer. EnsurePending runs first, so a closed request throws before anything is written.
    /// </summary>
    private void Decide(Guid userId, string userName, string? remark, DateTime now)
    {
        EnsurePending();
        ApproverUserId = userId;
        ApproverUserName = userName;
        ApproverRemark = remark;
        ApproveTime = now;
    }

    /// <summary>
    /// The current status is attached to the BusinessException data, so the caller can show why the
    /// change was refused.
    /// </summary>
    private void EnsurePending()
    {
        if (Status != StudentLeaveStatus.Pending)
        {
            throw new BusinessException("RenraTia:Education:LeaveNotPending").WithData("status", Status.ToString());
        }
    }
}

/// <summary>
/// This is one approval step of a leave, linked by LeaveId and ordered by StepIndex. Its name and
/// role are copied from a LeaveApprovalStepConfig, so later edits to the chain do not change steps
/// that already exist.
/// </summary>
public class LeaveApprovalStep : Entity<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid LeaveId { get; protected set; }
    public virtual int StepIndex { get; protected set; }
    public virtual string StepName { get; protected set; } = null!;
    public virtual string? RoleName { get; protected set; }
    public virtual LeaveApprovalStepStatus Status { get; protected set; }
    public virtual Guid? ApproverUserId { get; protected set; }
    public virtual string? ApproverUserName { get; protected set; }
    public virtual DateTime? DecideTime { get; protected set; }
    public virtual string? Remark { get; protected set; }

    protected LeaveApprovalStep()
    {
    }

    /// <summary>
    /// The config is read only here. The step keeps its own copy of Name and RoleName.
    /// </summary>
    public LeaveApprovalStep(Guid id, Guid? tenantId, Guid leaveId, int stepIndex, LeaveApprovalStepConfig config) : base(id)
    {
        TenantId = tenantId;
        LeaveId = leaveId;
        StepIndex = stepIndex;
        StepName = config.Name;
        RoleName = config.RoleName;
        Status = LeaveApprovalStepStatus.Pending;
    }

    public virtual void Approve(Guid userId, string userName, string? remark, DateTime now)
        => Decide(LeaveApprovalStepStatus.Approved, userId, userName, remark, now);

    public virtual void Reject(Guid userId, string userName, string? remark, DateTime now)
        => Decide(LeaveApprovalStepStatus.Rejected, userId, userName, remark, now);

    /// <summary>
    /// Skip sets no approver and no decide time. Only the status and the remark record it.
    /// </summary>
    public virtual void Skip(string remark)
    {
        Status = LeaveApprovalStepStatus.Skipped;
        Remark = remark;
    }

    /// <summary>
    /// Approve and Reject share this one method. It writes the status together with the signer,
    /// remark and time.
    /// </summary>
    private void Decide(LeaveApprovalStepStatus status, Guid userId, string userName, string? remark, DateTime now)
    {
        Status = status;
        ApproverUserId = userId;
        ApproverUserName = userName;
        Remark = remark;
        DecideTime = now;
    }
}
