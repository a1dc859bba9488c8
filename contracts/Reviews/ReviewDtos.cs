/*
 * DTOs and the app service interface of approval tickets: lists, detail and the workflow actions.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Reviews;

/// <summary>
/// Filter shared by GetListAsync, GetPendingForMeAsync and GetMyListAsync. Status, BizType and
/// FilterText are nullable, so each can be left unset.
/// </summary>
public class GetReviewTicketsInput : PagedResultRequestDto
{
    public ReviewTicketStatus? Status { get; set; }
    public string? BizType { get; set; }
    public string? FilterText { get; set; }
}

/// <summary>
/// Used both in SubmitReviewTicketInput.Steps and in ReviewTicketDto.Steps. Step is an int, as are
/// the ticket's StepCount and CurrentStep.
/// </summary>
public class ReviewStepDto
{
    public int Step { get; set; }
    public Guid? ApproverUserId { get; set; }
    public string? ApproverName { get; set; }
}

/// <summary>
/// One entry of a ticket's action history. It records the action type, the step at which the action
/// was taken, the operator and an optional remark.
/// </summary>
public class ReviewActionDto
{
    public ReviewActionType ActionType { get; set; }
    public int Step { get; set; }
    public Guid OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public string? Remark { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Every method of IReviewAppService returns this type, the list methods and the single-ticket
/// methods alike. Actions and Steps start as empty lists, so they are not null even when nothing is
/// added.
/// </summary>
public class ReviewTicketDto : EntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public string? TenantName { get; set; }
    public string TicketNo { get; set; } = null!;
    public string BizType { get; set; } = null!;
    public string BizTypeDisplayName { get; set; } = null!;
    public string BizKey { get; set; } = null!;
    public string? DetailUrl { get; set; }
    public string Title { get; set; } = null!;
    public string Summary { get; set; } = null!;
    public Guid SubmitterId { get; set; }
    public string SubmitterName { get; set; } = null!;
    public int StepCount { get; set; }
    public int CurrentStep { get; set; }
    public ReviewTicketStatus Status { get; set; }
    public DateTime? CompletedTime { get; set; }
    public DateTime CreationTime { get; set; }
    /// <summary>The current step's approver, or "by permission" when the step names nobody.</summary>
    public string? CurrentApprover { get; set; }
    public List<ReviewActionDto> Actions { get; set; } = new();
    public List<ReviewStepDto> Steps { get; set; } = new();
}

/// <summary>
/// Body of SubmitAsync. ABP rejects the request when BizType or BizKey is null, empty or
/// whitespace-only. Steps has no validation attribute and starts empty, so a request with no steps
/// passes validation.
/// </summary>
public class SubmitReviewTicketInput
{
    [Required]
    public string BizType { get; set; } = null!;
    [Required]
    public string BizKey { get; set; } = null!;
    /// <summary>The approver steps in order; a step without ApproverUserId is open to permission holders.</summary>
    public List<ReviewStepDto> Steps { get; set; } = new();
}

/// <summary>
/// Remark is optional, so ApproveAsync can be called with no remark.
/// </summary>
public class ApproveReviewTicketInput
{
    public string? Remark { get; set; }
}

/// <summary>
/// Unlike approval, rejection needs a Reason: [Required] rejects null, empty and whitespace-only
/// strings.
/// </summary>
public class RejectReviewTicketInput
{
    [Required]
    public string Reason { get; set; } = null!;
}

/// <summary>
/// All four workflow actions (Submit, Approve, Reject and Withdraw) return a ReviewTicketDto.
/// WithdrawAsync takes only the ticket id.
/// </summary>
public interface IReviewAppService : IApplicationService
{
    Task<PagedResultDto<ReviewTicketDto>> GetListAsync(GetReviewTicketsInput input);
    Task<PagedResultDto<ReviewTicketDto>> GetPendingForMeAsync(GetReviewTicketsInput input);
    Task<PagedResultDto<ReviewTicketDto>> GetMyListAsync(GetReviewTicketsInput input);
    Task<ReviewTicketDto> GetAsync(Guid id);
    Task<ReviewTicketDto> SubmitAsync(SubmitReviewTicketInput input);
    Task<ReviewTicketDto> ApproveAsync(Guid id, ApproveReviewTicketInput input);
    Task<ReviewTicketDto> RejectAsync(Guid id, RejectReviewTicketInput input);
    Task<ReviewTicketDto> WithdrawAsync(Guid id);
}
