/*
 * Serves a tenant's invoice page. BuildOrdersAsync lists recent paid orders and marks those
 * already claimed by an invoice request; the overview adds the tenant's newest requests with
 * resolved attachment names. SubmitAsync creates a request through the invoice manager and then
 * opens a review ticket keyed by "Invoice" and the request number. CancelMyAsync uses that same
 * key to withdraw a still pending ticket. The download methods return file streams, or null when
 * no file applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.BlobStoring;
using Volo.Abp.Content;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;
using RenraTia.AppFileDescriptors;
using RenraTia.Reviews;
using RenraTia.Platform;

namespace RenraTia.Platform.Saas;

[Authorize("RenraTia.MyInvoices")]
public class TenantInvoiceAppService : RenraTiaAppService, ITenantInvoiceAppService
{
    private readonly IRepository<InvoiceRequest, Guid> _requestRepository;
    private readonly IRepository<TenantSubscriptionOrder, Guid> _orderRepository;
    private readonly IRepository<AppFileDescriptor, Guid> _fileRepository;
    private readonly IBlobContainer<RenraTiaFileContainer> _blobContainer;
    private readonly IInvoiceManager _invoiceManager;
    private readonly ReviewManager _reviewManager;
    private readonly ReviewNotifier _reviewNotifier;
    private readonly IRepository<ReviewTicket, Guid> _reviewTicketRepository;
    private readonly IDataFilter _dataFilter;
    private readonly ICurrentTenant _currentTenant;

    public TenantInvoiceAppService(
        IRepository<InvoiceRequest, Guid> requestRepository,
        IRepository<TenantSubscriptionOrder, Guid> orderRepository,
        IRepository<AppFileDescriptor, Guid> fileRepository,
        IBlobContainer<RenraTiaFileContainer> blobContainer,
        IInvoiceManager invoiceManager,
        ReviewManager reviewManager,
        ReviewNotifier reviewNotifier,
        IRepository<ReviewTicket, Guid> reviewTicketRepository,
        IDataFilter dataFilter,
        ICurrentTenant currentTenant)
    {
        _requestRepository = requestRepository;
        _orderRepository = orderRepository;
        _fileRepository = fileRepository;
        _blobContainer = blobContainer;
        _invoiceManager = invoiceManager;
        _reviewManager = reviewManager;
        _reviewNotifier = reviewNotifier;
        _reviewTicketRepository = reviewTicketRepository;
        _dataFilter = dataFilter;
        _currentTenant = currentTenant;
    }

    public virtual async Task<TenantInvoiceOverviewDto> GetOverviewAsync()
    {
        // The order list and InvoiceableAmount come from BuildOrdersAsync; this method adds the
        // requests on top.
        var overview = await BuildOrdersAsync();
        var requests = await _requestRepository.GetListAsync();
        overview.Requests = requests.OrderByDescending(x => x.CreationTime).Take(50)
            .Select(InvoiceRequestMapping.ToDto).ToList();
        await FillFileNamesAsync(overview.Requests);
        // IssuedAmount counts only the 50 listed requests. For example, one request issued for 300
        // and one pending for 200 give 300.
        overview.IssuedAmount = overview.Requests.Where(x => x.Status == (int)InvoiceStatus.Issued).Sum(x => x.Amount);
        return overview;
    }

    public virtual async Task<TenantInvoiceOverviewDto> GetInvoiceableOrdersAsync()
    {
        return await BuildOrdersAsync();
    }

    public virtual async Task<InvoiceRequestDto> SubmitAsync(SubmitInvoiceRequestDto input)
    {
        var tenantId = CurrentTenant.Id;
        if (tenantId == null)
        {
            throw new UserFriendlyException(L["Invoice:HostCannotInvoice"]);
        }

        try
        {
            // The int fields are cast straight to the enums; C# casts accept any int without
            // checking it against the defined values.
            var model = new InvoiceApplyModel
            {
                OrderIds = input.OrderIds,
                InvoiceType = (InvoiceType)input.InvoiceType,
                TitleType = (InvoiceTitleType)input.TitleType,
                Title = input.Title,
                TaxNo = input.TaxNo,
                BankName = input.BankName,
                BankAccount = input.BankAccount,
                RegisterAddress = input.RegisterAddress,
                RegisterPhone = input.RegisterPhone,
                ReceiverEmail = input.ReceiverEmail,
                ReceiverPhone = input.ReceiverPhone,
                Remark = input.Remark,
                SourceFileId = input.SourceFileId
            };
            // The request is created first so that its RequestNo can key the review ticket. The
            // ticket's submitter name falls back to the user id in "N" format when UserName is
            // null.
            var request = await _invoiceManager.CreateRequestAsync(tenantId.Value, model);
            var result = InvoiceRequestMapping.ToDto(request);
            // A single DTO is wrapped in a list so the batch name lookup can be reused.
            await FillFileNamesAsync(new List<InvoiceRequestDto> { result });

            // 递交审核
            var ticket = await _reviewManager.CreateAsync(tenantId, "Invoice", request.RequestNo,
                CurrentUser.GetId(), CurrentUser.UserName ?? CurrentUser.GetId().ToString("N"),
                new List<(Guid?, string)> { (null, null) });
            // Notification runs after the ticket exists and before the result is returned.
            await _reviewNotifier.NotifySubmittedAsync(ticket);

            return result;
        }
        catch (BusinessException ex)
        {
            throw SaasErrors.ToFriendly(ex, L);
        }
    }

    public virtual async Task<InvoiceRequestDto> CancelMyAsync(Guid id)
    {
        // GetAsync throws when the id is unknown.
        var request = await _requestRepository.GetAsync(id);
        try
        {
            // Cancel may reject the change with a BusinessException. Nothing is saved or withdrawn
            // when it does.
            request.Cancel("租户撤回");
        }
        catch (BusinessException ex)
        {
            throw SaasErrors.ToFriendly(ex, L);
        }

        // The request is saved before the ticket lookup, so a missing ticket still leaves it
        // cancelled.
        await _requestRepository.UpdateAsync(request, autoSave: true);

        // 同步撤回审批单
        var ticket = await _reviewTicketRepository.FirstOrDefaultAsync(x =>
            x.BizType == "Invoice" && x.BizKey == request.RequestNo
            && x.Status == ReviewTicketStatus.Pending);
        // Only a Pending ticket with the matching BizType and BizKey is withdrawn; when none
        // exists, the request is returned as it is.
        if (ticket != null)
        {
            // The withdrawal gets a new Guid from GuidGenerator plus the current user and
            // Clock.Now.
            ticket.Withdraw(GuidGenerator.Create(), CurrentUser.GetId(), CurrentUser.UserName, Clock.Now);
            await _reviewTicketRepository.UpdateAsync(ticket, autoSave: true);
        }

        return InvoiceRequestMapping.ToDto(request);
    }

    public virtual async Task<IRemoteStreamContent?> DownloadMyInvoiceFileAsync(Guid id)
    {
        var request = await _requestRepository.FirstOrDefaultAsync(x => x.Id == id);
        // Returns null for an unknown id and for any request whose status is not Issued.
        if (request == null || request.Status != InvoiceStatus.Issued)
        {
            return null;
        }

        // The file lookup runs as the host with the multi-tenant filter off, so the descriptor is
        // found whichever tenant owns it. Both scopes are restored when the using blocks end.
        using (_currentTenant.Change(null))
        using (_dataFilter.Disable<IMultiTenant>())
        {
            return await InvoiceFileContentFactory.CreateAsync(_fileRepository, _blobContainer, request.InvoiceFileId);
        }
    }

    public virtual async Task<IRemoteStreamContent?> DownloadMySourceFileAsync(Guid id)
    {
        var request = await _requestRepository.FirstOrDefaultAsync(x => x.Id == id);
        // Returns null when the request is missing or has no SourceFileId. The lookup below runs
        // in the current tenant context.
        if (request?.SourceFileId == null)
        {
            return null;
        }

        return await InvoiceFileContentFactory.CreateAsync(_fileRepository, _blobContainer, request.SourceFileId);
    }

    private async Task<TenantInvoiceOverviewDto> BuildOrdersAsync()
    {
        // 已被申请占用的订单
        var occupied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // In the host context there is no tenant id, so occupied stays empty and no order is
        // marked invoiced.
        var tenantId = CurrentTenant.Id;
        if (tenantId != null)
        {
            occupied = await _invoiceManager.GetOccupiedOrderNosAsync(tenantId.Value);
        }

        var paid = await _orderRepository.GetListAsync(x => x.Status == SubscriptionOrderStatus.Paid);
        // Orders are sorted by PaidTime, or by CreationTime when PaidTime is null, and only the
        // newest 100 are kept.
        var orders = paid
            .OrderByDescending(x => x.PaidTime ?? x.CreationTime)
            .Take(100)
            .Select(x => new InvoiceableOrderDto
            {
                Id = x.Id,
                OrderNo = x.OrderNo,
                EditionName = x.EditionName,
                Months = x.Months,
                Amount = x.PaidAmount,
                PaidTime = x.PaidTime,
                PeriodStart = x.PeriodStart,
                PeriodEnd = x.PeriodEnd,
                IsInvoiced = occupied.Contains(x.OrderNo)
            })
            .ToList();

        // InvoiceableAmount sums PaidAmount over the listed orders that are not marked invoiced.
        // For example, 600 (marked invoiced), 400 and 200 give 600.
        return new TenantInvoiceOverviewDto
        {
            Orders = orders,
            InvoiceableAmount = orders.Where(x => !x.IsInvoiced).Sum(x => x.Amount)
        };
    }

    /// <summary>把附件 id → 文件名填回申请列表（一次性查回，避免跨租户/Host 过滤器干扰实体查询）。</summary>
    private async Task FillFileNamesAsync(List<InvoiceRequestDto> requests)
    {
        // Both attachment ids of every request are collected and deduplicated, so one query covers
        // them all.
        var fileIds = requests.SelectMany(x => new[] { x.InvoiceFileId, x.SourceFileId })
            .Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToList();
        // With no ids at all, the method returns before any query is made.
        if (fileIds.Count == 0)
        {
            return;
        }

        using (_dataFilter.Disable<IMultiTenant>())
        {
            // One query builds an id-to-name map with the multi-tenant filter off.
            var map = (await _fileRepository.GetListAsync(x => fileIds.Contains(x.Id)))
                .ToDictionary(x => x.Id, x => x.Name);
            foreach (var request in requests)
            {
                // Ids without a matching descriptor leave the name property unchanged.
                if (request.InvoiceFileId.HasValue && map.TryGetValue(request.InvoiceFileId.Value, out var invoiceName))
                {
                    request.InvoiceFileName = invoiceName;
                }

                if (request.SourceFileId.HasValue && map.TryGetValue(request.SourceFileId.Value, out var sourceName))
                {
                    request.SourceFileName = sourceName;
                }
            }
        }
    }
}
