/*
 * An approval ticket for one business record (BizType + BizKey): its approver steps, worked through
 * one by one (CurrentStep of StepCount), and the log of actions taken on it.
 */
using Volo.Abp;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Reviews;

/// <summary>
/// Only Pending accepts further actions. Approved, Rejected and Withdrawn are final, because
/// AddAction throws in any of them.
/// </summary>
public enum ReviewTicketStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
    Withdrawn = 3
}

public enum ReviewActionType
{
    Submit = 0,
    Approve = 1,
    Reject = 2,
    Withdraw = 3
}

/// <summary>
/// Owns its Steps and its Actions log. Every state change goes through AddAction, which runs first
/// and rejects any ticket that is no longer Pending, so a finished ticket can never be changed.
/// </summary>
public class ReviewTicket : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string TicketNo { get; protected set; } = null!;
    public virtual string BizType { get; protected set; } = null!;
    public virtual string BizKey { get; protected set; } = null!;
    public virtual string Title { get; protected set; } = null!;
    public virtual string Summary { get; protected set; } = null!;
    public virtual Guid SubmitterId { get; protected set; }
    public virtual string SubmitterName { get; protected set; } = null!;
    /// <summary>
    /// Fixed at creation as the number of steps supplied.
    /// </summary>
    public virtual int StepCount { get; protected set; }
    /// <summary>The step waiting for its approver, from 1 to StepCount.</summary>
    public virtual int CurrentStep { get; protected set; }
    /// <summary>
    /// Changed only through Complete, which runs after a successful AddAction.
    /// </summary>
    public virtual ReviewTicketStatus Status { get; protected set; }
    public virtual DateTime? CompletedTime { get; protected set; }
    public virtual List<ReviewStep> Steps { get; protected set; } = new();
    public virtual List<ReviewAction> Actions { get; protected set; } = new();

    protected ReviewTicket()
    {
    }

    /// <summary>
    /// Steps are numbered 1..n in the order of the list, and the ticket starts at step 1 with
    /// status Pending. An empty list is not rejected here: StepCount is then 0, and the first
    /// Approve completes the ticket at once. ReviewManager.CreateAsync refuses empty lists before
    /// this point.
    /// </summary>
    public ReviewTicket(Guid id, Guid? tenantId, string ticketNo, string bizType, string bizKey, string title, string summary,
        Guid submitterId, string submitterName, List<(Guid? ApproverUserId, string? ApproverName)> steps, Guid actionId, DateTime now)
        : base(id)
    {
        TenantId = tenantId;
        TicketNo = ticketNo;
        BizType = bizType;
        BizKey = bizKey;
        Title = title;
        Summary = summary;
        SubmitterId = submitterId;
        SubmitterName = submitterName;
        StepCount = steps.Count;
        CurrentStep = 1;
        Status = ReviewTicketStatus.Pending;
        for (var i = 0; i < steps.Count; i++)
        {
            // Uses the id parameter as the owning ticket id, giving each step the composite key
            // (ticket, step number).
            Steps.Add(new ReviewStep(id, i + 1, steps[i].ApproverUserId, steps[i].ApproverName));
        }
        // Logs the Submit action at step 1. It runs after Status is set to Pending, so AddAction's
        // check passes.
        AddAction(actionId, ReviewActionType.Submit, submitterId, submitterName, null, now);
    }

    /// <summary>Whether the user is the named approver of the current step.</summary>
    public bool IsStepApprover(Guid userId) => Steps.Find(x => x.Step == CurrentStep)?.ApproverUserId == userId;

    /// <summary>Approves the current step: the ticket moves to the next step, or is approved after the last.</summary>
    public void Approve(Guid actionId, Guid operatorId, string? operatorName, string? remark, DateTime now)
    {
        // The action is logged before the step advances, so the log records the step that was
        // approved. Example with 2 steps: the first Approve logs step 1 and moves to step 2; the
        // second logs step 2 and sets Approved, and CurrentStep stays at 2.
        AddAction(actionId, ReviewActionType.Approve, operatorId, operatorName, remark, now);
        if (CurrentStep < StepCount)
        {
            CurrentStep++;
            return;
        }
        Complete(ReviewTicketStatus.Approved, now);
    }

    /// <summary>
    /// Ends the ticket from any step. The reason is stored as the action's remark.
    /// </summary>
    public void Reject(Guid actionId, Guid operatorId, string? operatorName, string reason, DateTime now)
    {
        AddAction(actionId, ReviewActionType.Reject, operatorId, operatorName, reason, now);
        Complete(ReviewTicketStatus.Rejected, now);
    }

    /// <summary>
    /// Who may withdraw is not checked here; this method only logs the action and closes the
    /// ticket.
    /// </summary>
    public void Withdraw(Guid actionId, Guid operatorId, string? operatorName, DateTime now)
    {
        AddAction(actionId, ReviewActionType.Withdraw, operatorId, operatorName, null, now);
        Complete(ReviewTicketStatus.Withdrawn, now);
    }

    /// <summary>
    /// The guard that makes every finished status final. Because it throws before anything is
    /// added, a refused action leaves the ticket unchanged.
    /// </summary>
    private void AddAction(Guid actionId, ReviewActionType type, Guid operatorId, string? operatorName, string? remark, DateTime now)
    {
        if (Status != ReviewTicketStatus.Pending)
        {
            throw new BusinessException("RenraTia:Review:NotPending").WithData("ticketNo", TicketNo);
        }
        Actions.Add(new ReviewAction(actionId, Id, type, CurrentStep, operatorId, operatorName, remark, now));
    }

    /// <summary>
    /// Leaves CurrentStep where it was, so after completion it still points at the last step acted
    /// on.
    /// </summary>
    private void Complete(ReviewTicketStatus status, DateTime now)
    {
        Status = status;
        CompletedTime = now;
    }
}

/// <summary>One approver step of a ticket; no approver means anyone holding the approval permission.</summary>
public class ReviewStep : Entity
{
    public virtual Guid ReviewTicketId { get; protected set; }
    public virtual int Step { get; protected set; }
    public virtual Guid? ApproverUserId { get; protected set; }
    public virtual string? ApproverName { get; protected set; }

    protected ReviewStep()
    {
    }

    public ReviewStep(Guid reviewTicketId, int step, Guid? approverUserId, string? approverName)
    {
        ReviewTicketId = reviewTicketId;
        Step = step;
        ApproverUserId = approverUserId;
        ApproverName = approverName;
    }

    /// <summary>
    /// Identified by ticket and step number together, which matches the numbering done in the
    /// ReviewTicket constructor.
    /// </summary>
    public override object?[] GetKeys() => [ReviewTicketId, Step];
}

/// <summary>
/// One log entry. Step holds the ticket's CurrentStep at the time of the action.
/// </summary>
public class ReviewAction : Entity<Guid>
{
    public virtual Guid ReviewTicketId { get; protected set; }
    public virtual ReviewActionType ActionType { get; protected set; }
    public virtual int Step { get; protected set; }
    public virtual Guid OperatorId { get; protected set; }
    public virtual string? OperatorName { get; protected set; }
    public virtual string? Remark { get; protected set; }
    public virtual DateTime CreationTime { get; protected set; }

    protected ReviewAction()
    {
    }

    public ReviewAction(Guid id, Guid reviewTicketId, ReviewActionType actionType, int step, Guid operatorId,
        string? operatorName, string? remark, DateTime creationTime) : base(id)
    {
        ReviewTicketId = reviewTicketId;
        ActionType = actionType;
        Step = step;
        OperatorId = operatorId;
        OperatorName = operatorName;
        Remark = remark;
        CreationTime = creationTime;
    }
}
