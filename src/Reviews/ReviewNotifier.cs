/*
 * Sends review notifications through the messaging dispatcher: a pending ticket goes to the
 * approver assigned to its current step, and a finished ticket goes back to its submitter. Both
 * public methods build a template model from the ticket and pass it to SendAsync. SendAsync finds
 * the receiver across all tenants and switches into that receiver's tenant to dispatch. It logs
 * any failure instead of throwing, so callers can invoke it after their own work without guarding
 * it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Platform.Messaging;
using Microsoft.Extensions.Logging;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Reviews;

/// <summary>
/// 审批通知：待审 → 下一级审批人；通过/驳回 → 提交人。
/// </summary>
public class ReviewNotifier : ITransientDependency
{
    public const string SubmittedTemplateCode = "Review.Submitted";
    public const string ApprovedTemplateCode = "Review.Approved";
    public const string RejectedTemplateCode = "Review.Rejected";

    private readonly IRepository<IdentityUser, Guid> _userRepository;
    private readonly IMessageDispatcher _dispatcher;
    private readonly ICurrentTenant _currentTenant;
    private readonly IDataFilter _dataFilter;
    private readonly ILogger<ReviewNotifier> _logger;

    public ReviewNotifier(
        IRepository<IdentityUser, Guid> userRepository,
        IMessageDispatcher dispatcher,
        ICurrentTenant currentTenant,
        IDataFilter dataFilter,
        ILogger<ReviewNotifier> logger)
    {
        _userRepository = userRepository;
        _dispatcher = dispatcher;
        _currentTenant = currentTenant;
        _dataFilter = dataFilter;
        _logger = logger;
    }

    /// <summary>待审核：通知当前级审批人。</summary>
    public async Task NotifySubmittedAsync(ReviewTicket ticket)
    {
        // The step whose Step number equals CurrentStep is the active level. When no step matches,
        // or the matching step has no approver, nothing is sent.
        var currentStep = ticket.Steps.Find(x => x.Step == ticket.CurrentStep);
        if (currentStep == null || currentStep.ApproverUserId == null)
        {
            _logger.LogInformation("审批单 {TicketNo} 当前级未指定审批人，跳过待审通知。", ticket.TicketNo);
            return;
        }

        // The step value reads as the current level over the total, e.g. CurrentStep 2 with
        // StepCount 3 gives "2/3".
        await SendAsync(SubmittedTemplateCode, ticket.TenantId, currentStep.ApproverUserId.Value, new()
        {
            ["ticketNo"] = ticket.TicketNo,
            ["bizType"] = ticket.BizType,
            ["title"] = ticket.Title,
            ["submitter"] = ticket.SubmitterName,
            ["step"] = $"{ticket.CurrentStep}/{ticket.StepCount}"
        });
    }

    /// <summary>审批通过/驳回：通知提交人。</summary>
    public async Task NotifyCompletedAsync(ReviewTicket ticket, ReviewActionType actionType)
    {
        // Any action type other than Approve selects the rejected template.
        var templateCode = actionType == ReviewActionType.Approve
            ? ApprovedTemplateCode
            : RejectedTemplateCode;

        // Picks the newest action of the same type by CreationTime; its operator name and remark
        // fill the model. When the ticket has no such action, both fields become "-".
        var latestAction = ticket.Actions
            .Where(x => x.ActionType == actionType)
            .OrderByDescending(x => x.CreationTime)
            .FirstOrDefault();

        await SendAsync(templateCode, ticket.TenantId, ticket.SubmitterId, new()
        {
            ["ticketNo"] = ticket.TicketNo,
            ["bizType"] = ticket.BizType,
            ["title"] = ticket.Title,
            ["operator"] = latestAction?.OperatorName ?? "-",
            ["reason"] = latestAction?.Remark ?? "-"
        });
    }

    private async Task SendAsync(string templateCode, Guid? tenantId, Guid receiverUserId, System.Collections.Generic.Dictionary<string, object> model)
    {
        // Every failure, in the lookup or the dispatch, is caught and logged here, so neither
        // notify method ever throws.
        try
        {
            IdentityUser receiver;
            // The receiver is looked up by id in the ticket's tenant (its own database), with the
            // tenant filter off only for this lookup.
            using (_currentTenant.Change(tenantId))
            using (_dataFilter.Disable<IMultiTenant>())
            {
                receiver = await _userRepository.FindAsync(receiverUserId);
            }

            // An unknown receiver id is logged as a warning and skipped rather than treated as an
            // error.
            if (receiver == null)
            {
                _logger.LogWarning("审批通知接收人 {UserId} 不存在，模板 {Template} 已跳过。", receiverUserId, templateCode);
                return;
            }

            // Dispatch runs under the receiver's own TenantId so the message is sent in that
            // tenant's context. The previous tenant is restored when the scope ends.
            using (_currentTenant.Change(receiver.TenantId))
            {
                await _dispatcher.SendAsync(new MessageSendRequest
                {
                    TemplateCode = templateCode,
                    Receiver = receiver.Id.ToString(),
                    Model = model
                });
            }
        }
        catch (Exception ex)
        {
            // 通知失败不影响主审批链路。
            _logger.LogError(ex, "发送审批通知失败：模板 {Template}，接收人 {UserId}", templateCode, receiverUserId);
        }
    }
}
