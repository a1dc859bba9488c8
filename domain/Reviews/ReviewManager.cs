/*
 * Opens approval tickets: each business type plugs in through an IReviewHandler (its name, who may
 * approve, the record's summary and the side effects of the outcome); the manager finds the handler
 * by BizType, numbers the ticket and stores it with its approver steps.
 */
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using RenraTia.Platform.Numbering;

namespace RenraTia.Reviews;

public record ReviewBizSummary(string Title, string Summary);

/// <summary>A business type taking part in the approval workflow.</summary>
public interface IReviewHandler
{
    string BizType { get; }
    string DisplayName { get; }
    /// <summary>The business permission whose holders may act on steps without a named approver.</summary>
    string? ActPermission { get; }
    string? BuildDetailUrl(string bizKey);
    Task<ReviewBizSummary> BuildSummaryAsync(string bizKey, CancellationToken cancellationToken = default);
    Task OnApprovedAsync(ReviewTicket ticket, string? remark, CancellationToken cancellationToken = default);
    Task OnRejectedAsync(ReviewTicket ticket, string? remark, CancellationToken cancellationToken = default);
    Task OnWithdrawnAsync(ReviewTicket ticket, CancellationToken cancellationToken = default);
}

public class ReviewManager : DomainService
{
    private readonly IRepository<ReviewTicket, Guid> _ticketRepository;
    private readonly IEnumerable<IReviewHandler> _handlers;
    private readonly INumberingService _numberingService;

    public ReviewManager(IRepository<ReviewTicket, Guid> ticketRepository, IEnumerable<IReviewHandler> handlers,
        INumberingService numberingService)
    {
        _ticketRepository = ticketRepository;
        _handlers = handlers;
        _numberingService = numberingService;
    }

    public IReviewHandler? FindHandler(string bizType) => _handlers.FirstOrDefault(x => x.BizType == bizType);

    /// <summary>Submits the record for approval through the given steps (in order); one open ticket per record.</summary>
    public virtual async Task<ReviewTicket> CreateAsync(Guid? tenantId, string bizType, string bizKey, Guid submitterId,
        string submitterName, List<(Guid? ApproverUserId, string? ApproverName)> steps)
    {
        var handler = FindHandler(bizType)
            ?? throw new BusinessException("RenraTia:Review:UnknownBizType").WithData("bizType", bizType);
        if (steps.Count == 0)
        {
            throw new BusinessException("RenraTia:Review:StepsRequired");
        }
        if (await _ticketRepository.AnyAsync(x => x.BizType == bizType && x.BizKey == bizKey && x.Status == ReviewTicketStatus.Pending))
        {
            throw new BusinessException("RenraTia:Review:AlreadyPending").WithData("bizKey", bizKey);
        }

        var summary = await handler.BuildSummaryAsync(bizKey);
        string ticketNo;
        // Numbered on the host, so a ticket number is unique across tenants.
        using (CurrentTenant.Change(null))
        {
            ticketNo = await _numberingService.NextAsync("ReviewTicket", "RT");
        }
        var ticket = new ReviewTicket(GuidGenerator.Create(), tenantId, ticketNo, bizType, bizKey, summary.Title, summary.Summary,
            submitterId, submitterName, steps, GuidGenerator.Create(), Clock.Now);
        return await _ticketRepository.InsertAsync(ticket, autoSave: true);
    }
}
