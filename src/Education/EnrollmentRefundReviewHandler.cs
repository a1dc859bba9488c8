/*
 * Carries out review decisions for enrollment refunds, working with review tickets whose business
 * key is a refund number. Each callback looks up the refund by that number across all tenants and
 * returns quietly if none exists. Approval hands the refund to the refund manager to execute under
 * the refund's own tenant. Rejection and withdrawal both mark a still-pending refund as rejected.
 * BuildSummaryAsync gives a one-line title and detail text that describe the refund.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Localization;
using RenraTia.Reviews;
using Microsoft.Extensions.Localization;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Education;

public class EnrollmentRefundReviewHandler : IReviewHandler, ITransientDependency
{
    private readonly IRepository<EnrollmentRefund, Guid> _refundRepository;
    private readonly EnrollmentRefundManager _refundManager;
    private readonly IStringLocalizer<RenraTiaResource> _localizer;
    private readonly ICurrentTenant _currentTenant;
    private readonly IClock _clock;
    private readonly IDataFilter _dataFilter;

    public EnrollmentRefundReviewHandler(
        IRepository<EnrollmentRefund, Guid> refundRepository,
        EnrollmentRefundManager refundManager,
        IStringLocalizer<RenraTiaResource> localizer,
        ICurrentTenant currentTenant,
        IClock clock,
        IDataFilter dataFilter)
    {
        _refundRepository = refundRepository;
        _refundManager = refundManager;
        _localizer = localizer;
        _currentTenant = currentTenant;
        _clock = clock;
        _dataFilter = dataFilter;
    }

    /// <summary>
    /// Must equal the business type string the refund app service passes when it creates the review
    /// ticket.
    /// </summary>
    public string BizType => "EnrollmentRefund";

    public string DisplayName => _localizer["Review:BizType:EnrollmentRefund"].Value;

    public string ActPermission => "RenraTia.EnrollmentOrders.Refund";

    /// <summary>
    /// The bizKey is ignored; every refund links to the same refunds list page.
    /// </summary>
    public string? BuildDetailUrl(string bizKey)
    {
        return "~/EnrollmentRefunds";
    }

    public async Task<ReviewBizSummary> BuildSummaryAsync(string bizKey, CancellationToken cancellationToken = default)
    {
        // An unknown refund number raises a business error that carries the key, unlike the
        // decision callbacks, which just return.
        var refund = await FindByRefundNoAsync(bizKey)
            ?? throw new BusinessException("RenraTia:Review:BizNotFound").WithData("bizKey", bizKey);
        // The revoked-sessions part appears only when SessionsToRevoke is above zero. The amount
        // uses "0.##", so 120 prints as "120" and 120.5 as "120.5".
        var sessionPart = refund.SessionsToRevoke > 0 ? $" · 回收 {refund.SessionsToRevoke} 课次" : "";
        return new ReviewBizSummary($"{_localizer["Review:BizType:EnrollmentRefund"]} {refund.RefundNo}", $"{refund.Amount:0.##} 元{sessionPart} · {refund.Reason}");
    }

    public async Task OnApprovedAsync(ReviewTicket ticket, string? remark, CancellationToken cancellationToken = default)
    {
        // Work runs in the ticket's tenant until the refund is found.
        using var tenant = _currentTenant.Change(ticket.TenantId);
        var refund = await FindByRefundNoAsync(ticket.BizKey, cancellationToken);
        if (refund == null)
        {
            return;
        }

        // Switches to the refund's own tenant, since the lookup ignores tenant filtering and may
        // return a refund from another tenant.
        using (_currentTenant.Change(refund.TenantId))
        {
            await _refundManager.ExecuteRefundAsync(refund.Id, ticket.TicketNo, cancellationToken);
        }
    }

    public async Task OnRejectedAsync(ReviewTicket ticket, string? remark, CancellationToken cancellationToken = default)
    {
        using var tenant = _currentTenant.Change(ticket.TenantId);
        var refund = await FindByRefundNoAsync(ticket.BizKey, cancellationToken);
        if (refund == null)
        {
            return;
        }

        // Only a refund still pending review changes, so a repeated or late callback leaves an
        // executed or already rejected refund as it is.
        if (refund.Status == EnrollmentRefundStatus.PendingReview)
        {
            refund.MarkRejected(ticket.TicketNo, _clock.Now);
            await _refundRepository.UpdateAsync(refund, autoSave: true, cancellationToken: cancellationToken);
        }
    }

    public async Task OnWithdrawnAsync(ReviewTicket ticket, CancellationToken cancellationToken = default)
    {
        using var tenant = _currentTenant.Change(ticket.TenantId);
        var refund = await FindByRefundNoAsync(ticket.BizKey, cancellationToken);
        if (refund == null)
        {
            return;
        }

        // A withdrawn ticket ends the refund the same way as a rejection.
        if (refund.Status == EnrollmentRefundStatus.PendingReview)
        {
            refund.MarkRejected(ticket.TicketNo, _clock.Now);
            await _refundRepository.UpdateAsync(refund, autoSave: true, cancellationToken: cancellationToken);
        }
    }

    private async Task<EnrollmentRefund?> FindByRefundNoAsync(string refundNo, CancellationToken cancellationToken = default)
    {
        // The multi-tenant filter is off while this runs, so the refund number is matched across
        // all tenants and the first match is used.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            return (await _refundRepository.GetListAsync(x => x.RefundNo == refundNo, cancellationToken: cancellationToken)).FirstOrDefault();
        }
    }
}
