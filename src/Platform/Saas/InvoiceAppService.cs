/*
 * Staff use this service to manage invoice requests from every tenant. Every read turns off the
 * multi-tenant data filter so that rows from all tenants are visible. Each result is mapped to a
 * DTO and then given tenant and file names in one batch. Approve and reject first look for a
 * pending review ticket keyed by the request number. If one exists, the decision goes through the
 * ticket and its "Invoice" handler, and the request is reloaded. If not, the request's own state
 * change is applied and saved. Issuing stores the invoice and shipping details, then sends a
 * notification, and the two download methods turn stored file records into streams.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.AppFileDescriptors;
using RenraTia.Platform;
using RenraTia.Reviews;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.BlobStoring;
using Volo.Abp.Content;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;
using Volo.Abp.Users;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 发票申请（审批/开票/驳回/统计 + 发票与原始文件下载）。
/// </summary>
[Authorize("RenraTia.InvoiceRequests")]
public class InvoiceAppService : RenraTiaAppService, IInvoiceAppService
{
    private readonly IRepository<InvoiceRequest, Guid> _requestRepository;
    private readonly IRepository<Tenant, Guid> _tenantRepository;
    private readonly IRepository<AppFileDescriptor, Guid> _fileRepository;
    private readonly IBlobContainer<RenraTiaFileContainer> _blobContainer;
    private readonly IInvoiceNotifier _notifier;
    private readonly IRepository<ReviewTicket, Guid> _reviewTicketRepository;
    private readonly ReviewManager _reviewManager;
    private readonly ReviewNotifier _reviewNotifier;
    /// <summary>
    /// Used to switch off the IMultiTenant filter for platform-wide reads. Each use is scoped, and
    /// the filter comes back on when the scope is disposed.
    /// </summary>
    private readonly IDataFilter _dataFilter;
    /// <summary>
    /// Used only when downloading a source file, to run the file lookup under the request's own
    /// tenant.
    /// </summary>
    private readonly ICurrentTenant _currentTenant;

    public InvoiceAppService(
        IRepository<InvoiceRequest, Guid> requestRepository,
        IRepository<Tenant, Guid> tenantRepository,
        IRepository<AppFileDescriptor, Guid> fileRepository,
        IBlobContainer<RenraTiaFileContainer> blobContainer,
        IInvoiceNotifier notifier,
        IRepository<ReviewTicket, Guid> reviewTicketRepository,
        ReviewManager reviewManager,
        ReviewNotifier reviewNotifier,
        IDataFilter dataFilter,
        ICurrentTenant currentTenant)
    {
        _requestRepository = requestRepository;
        _tenantRepository = tenantRepository;
        _fileRepository = fileRepository;
        _blobContainer = blobContainer;
        _notifier = notifier;
        _reviewTicketRepository = reviewTicketRepository;
        _reviewManager = reviewManager;
        _reviewNotifier = reviewNotifier;
        _dataFilter = dataFilter;
        _currentTenant = currentTenant;
    }

    /// <summary>分页查询发票申请（平台侧可按租户/状态/编号筛选）。</summary>
    public virtual async Task<PagedResultDto<InvoiceRequestDto>> GetListAsync(GetInvoiceRequestsInput input)
    {
        // The filter stays off for the whole method, so the count, the page and the name lookups
        // all see every tenant.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var query = await _requestRepository.GetQueryableAsync();

            if (input.TenantId.HasValue)
            {
                // The tenant condition is added only when a TenantId is given; a null TenantId
                // lists requests from all tenants.
                query = query.Where(x => x.TenantId == input.TenantId.Value);
            }

            if (input.Status.HasValue)
            {
                // The incoming status is cast to InvoiceStatus, so it must match one of that
                // enum's underlying values.
                var status = (InvoiceStatus)input.Status.Value;
                query = query.Where(x => x.Status == status);
            }

            // The text matches as a substring against the request number, title, invoice number or
            // order numbers. The null checks keep requests without an invoice number or order
            // numbers from breaking the match.
            if (!input.FilterText.IsNullOrWhiteSpace())
            {
                var filter = input.FilterText;
                query = query.Where(x =>
                    x.RequestNo.Contains(filter) ||
                    x.Title.Contains(filter) ||
                    (x.InvoiceNo != null && x.InvoiceNo.Contains(filter)) ||
                    (x.OrderNos != null && x.OrderNos.Contains(filter)));
            }

            // The total is counted before paging, so it reflects every match and not just the
            // returned page.
            var totalCount = await AsyncExecuter.CountAsync(query);
            // Results are newest first. For example, SkipCount 20 with MaxResultCount 10 returns
            // the 21st to 30th newest matches.
            var items = await AsyncExecuter.ToListAsync(
                query.OrderByDescending(x => x.CreationTime)
                    .Skip(input.SkipCount)
                    .Take(input.MaxResultCount));

            var dtos = items.Select(InvoiceRequestMapping.ToDto).ToList();
            // Names are added after paging, so the lookups only cover the rows on this page.
            await FillExtrasAsync(dtos);
            return new PagedResultDto<InvoiceRequestDto>(totalCount, dtos);
        }
    }

    /// <summary>获取发票申请详情（平台侧跨租户查询）。</summary>
    public virtual async Task<InvoiceRequestDto> GetAsync(Guid id)
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var request = await _requestRepository.GetAsync(id);
            var dto = InvoiceRequestMapping.ToDto(request);
            await FillExtrasAsync(new List<InvoiceRequestDto> { dto });
            return dto;
        }
    }

    /// <summary>平台侧发票申请统计（全部租户，不受当前租户过滤影响）。</summary>
    public virtual async Task<InvoiceStatsDto> GetStatsAsync()
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            // Only status, amount and issued time are loaded, for all requests. All counting and
            // summing then happens in memory.
            var query = await _requestRepository.GetQueryableAsync();
            var items = await AsyncExecuter.ToListAsync(
                query.Select(x => new { x.Status, x.Amount, x.IssuedTime }));

            // Months are compared as "yyyy-MM" text, so the year has to match too: an invoice
            // issued in the same month a year earlier is not counted.
            var thisMonth = Clock.Now.ToString("yyyy-MM");
            // Rejected requests are counted but add to no amount. Pending covers both the
            // submitted and the approved states.
            return new InvoiceStatsDto
            {
                SubmittedCount = items.Count(x => x.Status == InvoiceStatus.Submitted),
                ApprovedCount = items.Count(x => x.Status == InvoiceStatus.Approved),
                IssuedCount = items.Count(x => x.Status == InvoiceStatus.Issued),
                RejectedCount = items.Count(x => x.Status == InvoiceStatus.Rejected),
                IssuedAmount = items.Where(x => x.Status == InvoiceStatus.Issued).Sum(x => x.Amount),
                PendingAmount = items
                    .Where(x => x.Status == InvoiceStatus.Submitted || x.Status == InvoiceStatus.Approved)
                    .Sum(x => x.Amount),
                ThisMonthIssuedAmount = items
                    .Where(x => x.Status == InvoiceStatus.Issued
                                && x.IssuedTime.HasValue
                                && x.IssuedTime.Value.ToString("yyyy-MM") == thisMonth)
                    .Sum(x => x.Amount)
            };
        }
    }

    /// <summary>审批发票申请（审批通过）。</summary>
    [Authorize("RenraTia.InvoiceRequests.Manage")]
    public virtual async Task<InvoiceRequestDto> ApproveAsync(Guid id, ApproveInvoiceRequestDto input)
    {
        // The request is loaded across tenants. An unknown id fails here before any ticket or
        // state change happens.
        var request = await GetForManageAsync(id);

        // Whether a pending ticket exists for this request number decides which path the approval
        // takes.
        var ticket = await FindOpenTicketAsync(request.RequestNo);
        if (ticket != null)
        {
            // The null-forgiving operator assumes a handler is registered for "Invoice"; the
            // ticket path depends on it.
            var handler = _reviewManager.FindHandler("Invoice")!;
            // An approval may leave the ticket in a status other than Approved, so the status is
            // checked again after saving.
            ticket.Approve(GuidGenerator.Create(), CurrentUser.GetId(), CurrentUser.UserName, input.Remark, Clock.Now);
            await _reviewTicketRepository.UpdateAsync(ticket, autoSave: true);
            // The handler and the completion notice run only once the ticket reaches Approved.
            // Otherwise a submitted notice is sent, and the request itself is left as it was.
            if (ticket.Status == ReviewTicketStatus.Approved)
            {
                await handler.OnApprovedAsync(ticket, input.Remark);
                await _reviewNotifier.NotifyCompletedAsync(ticket, ReviewActionType.Approve);
            }
            else
            {
                await _reviewNotifier.NotifySubmittedAsync(ticket);
            }

            // The request is reloaded so the returned DTO shows what the ticket path saved, not
            // the copy read before it.
            request = await GetForManageAsync(id);
            return await MapWithExtrasAsync(request);
        }

        try
        {
            // Domain rule violations are turned into localized user-facing errors through
            // SaasErrors.ToFriendly with L.
            request.Approve(input.Remark, Clock.Now);
        }
        catch (BusinessException ex)
        {
            throw SaasErrors.ToFriendly(ex, L);
        }

        // autoSave writes the change before the DTO is built and returned.
        await _requestRepository.UpdateAsync(request, autoSave: true);
        return await MapWithExtrasAsync(request);
    }

    /// <summary>驳回发票申请（必须填写驳回原因）。</summary>
    [Authorize("RenraTia.InvoiceRequests.Manage")]
    public virtual async Task<InvoiceRequestDto> RejectAsync(Guid id, RejectInvoiceRequestDto input)
    {
        var request = await GetForManageAsync(id);

        var ticket = await FindOpenTicketAsync(request.RequestNo);
        if (ticket != null)
        {
            var handler = _reviewManager.FindHandler("Invoice")!;
            // A rejection passes the required reason to the ticket.
            ticket.Reject(GuidGenerator.Create(), CurrentUser.GetId(), CurrentUser.UserName, input.Reason, Clock.Now);
            await _reviewTicketRepository.UpdateAsync(ticket, autoSave: true);
            // Unlike approval, the ticket's status is not checked here. The handler and the
            // completion notice always run after a ticket rejection.
            await handler.OnRejectedAsync(ticket, input.Reason);
            await _reviewNotifier.NotifyCompletedAsync(ticket, ReviewActionType.Reject);

            // The request is reloaded so the returned DTO shows what the ticket path saved.
            request = await GetForManageAsync(id);
            return await MapWithExtrasAsync(request);
        }

        try
        {
            request.Reject(input.Reason, Clock.Now);
        }
        catch (BusinessException ex)
        {
            throw SaasErrors.ToFriendly(ex, L);
        }

        // The rejection is saved before the requester is notified. The requester notice is sent
        // only on this direct path, not on the ticket path.
        await _requestRepository.UpdateAsync(request, autoSave: true);
        // 发送驳回通知
        await _notifier.NotifyRejectedAsync(request);
        return await MapWithExtrasAsync(request);
    }

    /// <summary>登记发票并完成开票。</summary>
    [Authorize("RenraTia.InvoiceRequests.Manage")]
    public virtual async Task<InvoiceRequestDto> IssueAsync(Guid id, IssueInvoiceRequestDto input)
    {
        var request = await GetForManageAsync(id);

        try
        {
            // Issuing never checks for a review ticket. The request's own Issue method decides
            // whether the current status allows it.
            request.Issue(input.InvoiceNo, input.InvoiceFileId, input.ExpressCompany, input.ExpressNo, Clock.Now);
            // A null remark keeps the existing remark. This call sits inside the same try, so its
            // rule errors also become friendly messages.
            request.Annotate(input.Remark ?? request.Remark);
        }
        catch (BusinessException ex)
        {
            throw SaasErrors.ToFriendly(ex, L);
        }

        await _requestRepository.UpdateAsync(request, autoSave: true);
        // 发送开票通知
        await _notifier.NotifyIssuedAsync(request);
        return await MapWithExtrasAsync(request);
    }

    /// <summary>下载发票文件。</summary>
    public virtual async Task<IRemoteStreamContent?> DownloadInvoiceFileAsync(Guid id)
    {
        // The invoice file is read under the ambient tenant context, not the request's tenant.
        var request = await GetForManageAsync(id);
        return await InvoiceFileContentFactory.CreateAsync(_fileRepository, _blobContainer, request.InvoiceFileId);
    }

    /// <summary>下载原始文件（用于平台核验）。</summary>
    public virtual async Task<IRemoteStreamContent?> DownloadSourceFileAsync(Guid id)
    {
        var request = await GetForManageAsync(id);
        // The tenant is switched to the request's owner so the file record and blob resolve in
        // that tenant's scope. It switches back when the scope is disposed.
        using (_currentTenant.Change(request.TenantId))
        {
            return await InvoiceFileContentFactory.CreateAsync(_fileRepository, _blobContainer, request.SourceFileId);
        }
    }

    /// <summary>
    /// The multi-tenant filter is off so platform staff can load any tenant's request. GetAsync
    /// throws when the id does not exist.
    /// </summary>
    private async Task<InvoiceRequest> GetForManageAsync(Guid id)
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            return await _requestRepository.GetAsync(id);
        }
    }

    private async Task<ReviewTicket?> FindOpenTicketAsync(string requestNo)
    {
        // The using declaration keeps the filter off until the method returns, so tickets from any
        // tenant are found.
        using var _ = _dataFilter.Disable<IMultiTenant>();
        // Returns the first pending "Invoice" ticket whose key equals the request number, or null
        // when there is none. Completed tickets are ignored.
        return await _reviewTicketRepository.FirstOrDefaultAsync(x =>
            x.BizType == "Invoice" && x.BizKey == requestNo && x.Status == ReviewTicketStatus.Pending);
    }

    /// <summary>
    /// Wraps a single request so the detail and action methods share the same name lookups as the
    /// list.
    /// </summary>
    private async Task<InvoiceRequestDto> MapWithExtrasAsync(InvoiceRequest request)
    {
        var dto = InvoiceRequestMapping.ToDto(request);
        await FillExtrasAsync(new List<InvoiceRequestDto> { dto });
        return dto;
    }

    /// <summary>
    /// 批量补充租户名称与文件名称，避免列表/详情页逐条查询。
    /// </summary>
    private async Task FillExtrasAsync(List<InvoiceRequestDto> dtos)
    {
        // An empty list returns early, which skips both repository queries.
        if (dtos.Count == 0)
        {
            return;
        }

        // Requests whose TenantId is null get no tenant name. Distinct IDs keep the query to one
        // round trip, however many rows share a tenant.
        var tenantIds = dtos.Where(x => x.TenantId.HasValue).Select(x => x.TenantId!.Value).Distinct().ToList();
        if (tenantIds.Count > 0)
        {
            using (_dataFilter.Disable<IMultiTenant>())
            {
                var tenants = await _tenantRepository.GetListAsync(x => tenantIds.Contains(x.Id));
                var tenantMap = tenants.ToDictionary(x => x.Id, x => x.Name);
                foreach (var dto in dtos.Where(x => x.TenantId.HasValue))
                {
                    // A tenant that is no longer found leaves TenantName unset instead of failing.
                    if (tenantMap.TryGetValue(dto.TenantId!.Value, out var name))
                    {
                        dto.TenantName = name;
                    }
                }
            }
        }

        // Invoice and source file IDs are merged into one lookup. For example, two DTOs that share
        // a source file and have one invoice file between them produce two IDs.
        var fileIds = dtos.SelectMany(x => new Guid?[] { x.InvoiceFileId, x.SourceFileId })
            .Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToList();
        if (fileIds.Count > 0)
        {
            using (_dataFilter.Disable<IMultiTenant>())
            {
                var files = await _fileRepository.GetListAsync(x => fileIds.Contains(x.Id));
                var fileMap = files.ToDictionary(x => x.Id, x => x.Name);
                foreach (var dto in dtos)
                {
                    // The invoice and source names are looked up separately, so a missing record
                    // for one still lets the other be filled in.
                    if (dto.InvoiceFileId.HasValue && fileMap.TryGetValue(dto.InvoiceFileId.Value, out var invoiceName))
                    {
                        dto.InvoiceFileName = invoiceName;
                    }

                    if (dto.SourceFileId.HasValue && fileMap.TryGetValue(dto.SourceFileId.Value, out var sourceName))
                    {
                        dto.SourceFileName = sourceName;
                    }
                }
            }
        }
    }
}
