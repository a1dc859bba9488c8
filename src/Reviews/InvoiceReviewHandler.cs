/*
 * Connects approval tickets of business type "Invoice" to invoice requests, finding the request by
 * its request number, which is the ticket's business key. Approval, rejection and withdrawal each
 * load the request, return quietly when it is absent, call the matching domain method and save at
 * once. Rejection and withdrawal also skip requests whose status no longer allows the change. The
 * summary and detail link describe the request when a ticket is displayed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Localization;
using RenraTia.Platform.Saas;
using Microsoft.Extensions.Localization;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Data;
using Volo.Abp.Timing;

namespace RenraTia.Reviews;

/// <summary>发票开具申请单的审批适配器：审批通过即推进申请单。</summary>
/// <remarks>
/// 业务键即 <see cref="InvoiceRequest.RequestNo"/>
/// 拒绝 / 撤回须同步置对应状态。
/// </remarks>
public class InvoiceReviewHandler : IReviewHandler, ITransientDependency
{
    private readonly IRepository<InvoiceRequest, Guid> _requestRepository;
    private readonly IStringLocalizer<RenraTiaResource> _localizer;
    private readonly IClock _clock;
    private readonly IDataFilter _dataFilter;

    public InvoiceReviewHandler(
        IRepository<InvoiceRequest, Guid> requestRepository,
        IStringLocalizer<RenraTiaResource> localizer,
        IClock clock,
        IDataFilter dataFilter)
    {
        _requestRepository = requestRepository;
        _localizer = localizer;
        _clock = clock;
        _dataFilter = dataFilter;
    }

    /// <inheritdoc />
    public string BizType => "Invoice";

    /// <inheritdoc />
    public string DisplayName => _localizer["Review:BizType:Invoice"].Value;

    /// <summary>复用开票管理权限（与「开票管理」页一致）。</summary>
    public string ActPermission => "RenraTia.InvoiceRequests.Manage";

    /// <inheritdoc />
    public string BuildDetailUrl(string bizKey) => "~/Invoices";

    /// <inheritdoc />
    public async Task<ReviewBizSummary> BuildSummaryAsync(string bizKey, CancellationToken cancellationToken = default)
    {
        // A missing request throws here. The callbacks below instead return silently when the
        // request is gone.
        var request = await FindByRequestNoAsync(bizKey)
                      ?? throw new BusinessException("RenraTia:Review:BizNotFound")
                          .WithData("bizKey", bizKey);

        return new ReviewBizSummary(
            $"{_localizer["Review:BizType:Invoice"]} {request.RequestNo}（¥{request.Amount:0.00}）",
            $"{request.Title} · {request.OrderNos}");
    }

    /// <inheritdoc />
    public async Task OnApprovedAsync(ReviewTicket ticket, string? remark, CancellationToken cancellationToken = default)
    {
        var request = await FindByRequestNoAsync(ticket.BizKey);
        if (request is null)
        {
            return;
        }

        // Unlike reject and withdraw, no status check is made before Approve is called.
        request.Approve(remark, _clock.Now);
        await _requestRepository.UpdateAsync(request, autoSave: true, cancellationToken: cancellationToken);
    }

    /// <inheritdoc />
    public async Task OnRejectedAsync(ReviewTicket ticket, string? remark, CancellationToken cancellationToken = default)
    {
        var request = await FindByRequestNoAsync(ticket.BizKey);
        // Requests that are already issued or rejected are left as they are, so a repeated
        // rejection callback does nothing.
        if (request is null || request.Status is InvoiceStatus.Issued or InvoiceStatus.Rejected)
        {
            return;
        }

        // A null remark is replaced with "-", so Reject always receives some text.
        request.Reject(remark ?? "-", _clock.Now);
        await _requestRepository.UpdateAsync(request, autoSave: true, cancellationToken: cancellationToken);
    }

    /// <inheritdoc />
    public async Task OnWithdrawnAsync(ReviewTicket ticket, CancellationToken cancellationToken = default)
    {
        var request = await FindByRequestNoAsync(ticket.BizKey);
        // Only pending requests are cancelled; any other status means the request has already
        // moved on.
        if (request is null || !request.IsPending)
        {
            return;
        }

        request.Cancel("审批单撤回");
        await _requestRepository.UpdateAsync(request, autoSave: true, cancellationToken: cancellationToken);
    }

    private async Task<InvoiceRequest?> FindByRequestNoAsync(string requestNo)
    {
        // Tenant filtering is switched off for this lookup, so a request is found by its number
        // whichever tenant owns it. The filter comes back when the scope is disposed as the method
        // ends.
        using var _ = _dataFilter.Disable<IMultiTenant>();
        return (await _requestRepository.GetListAsync(x => x.RequestNo == requestNo)).FirstOrDefault();
    }
}
