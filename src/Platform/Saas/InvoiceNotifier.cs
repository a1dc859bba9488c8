/*
 * Sends a tenant message when an invoice request is issued or rejected. Each public method builds
 * a template model from the request, using "-" for missing values, and passes it to SendAsync.
 * SendAsync picks the receiver with an unfiltered user query. It then switches into the request's
 * tenant, adds the tenant name to the model and dispatches. Lookup and dispatch errors are
 * contained there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Platform.Messaging;
using Microsoft.Extensions.Logging;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 开票申请的系统通知发送器。
/// 收件人为租户内最早创建的账号，通过消息模块发送给接收方。
/// 发送失败只记录日志，绝不阻断审核业务。
/// </summary>
public class InvoiceNotifier : IInvoiceNotifier, ITransientDependency
{
    public const string IssuedTemplateCode = "Invoice.Issued";
    public const string RejectedTemplateCode = "Invoice.Rejected";

    private readonly IRepository<IdentityUser, Guid> _userRepository;
    private readonly IMessageDispatcher _dispatcher;
    private readonly ICurrentTenant _currentTenant;
    private readonly ITenantStore _tenantStore;
    private readonly IDataFilter _dataFilter;
    private readonly ILogger<InvoiceNotifier> _logger;

    public InvoiceNotifier(
        IRepository<IdentityUser, Guid> userRepository,
        IMessageDispatcher dispatcher,
        ICurrentTenant currentTenant,
        ITenantStore tenantStore,
        IDataFilter dataFilter,
        ILogger<InvoiceNotifier> logger)
    {
        _userRepository = userRepository;
        _dispatcher = dispatcher;
        _currentTenant = currentTenant;
        _tenantStore = tenantStore;
        _dataFilter = dataFilter;
        _logger = logger;
    }

    public async Task NotifyIssuedAsync(InvoiceRequest request)
    {
        // The amount gets two decimals, so 1234.5 becomes "1234.50". The issued time is date-only,
        // and null optional fields become "-".
        await SendAsync(IssuedTemplateCode, request, new Dictionary<string, object>
        {
            ["requestNo"] = request.RequestNo,
            ["amount"] = request.Amount.ToString("0.00"),
            ["invoiceNo"] = request.InvoiceNo ?? "-",
            ["issuedTime"] = request.IssuedTime?.ToString("yyyy-MM-dd") ?? "-",
            ["expressCompany"] = request.ExpressCompany ?? "-",
            ["expressNo"] = request.ExpressNo ?? "-"
        });
    }

    public async Task NotifyRejectedAsync(InvoiceRequest request)
    {
        // The rejection reason is the review remark, or "-" when none was recorded.
        await SendAsync(RejectedTemplateCode, request, new Dictionary<string, object>
        {
            ["requestNo"] = request.RequestNo,
            ["amount"] = request.Amount.ToString("0.00"),
            ["reason"] = request.ReviewRemark ?? "-"
        });
    }

    private async Task SendAsync(string templateCode, InvoiceRequest request, Dictionary<string, object> model)
    {
        // Requests without a tenant id return here silently, with no log entry.
        if (!request.TenantId.HasValue)
        {
            return;
        }

        var tenantId = request.TenantId.Value;
        try
        {
            var receiver = await FindReceiverAsync(tenantId);
            if (receiver is null)
            {
                _logger.LogWarning("租户 {TenantId} 没有可用账号，开票通知已跳过。", tenantId);
                return;
            }

            // The current tenant is switched only around the name lookup and dispatch, so both run
            // in the request's tenant. The previous tenant is restored when the using block exits.
            using (_currentTenant.Change(tenantId))
            {
                // The model dictionary is changed in place, so the instance built by the caller
                // gains a tenantName key.
                model["tenantName"] = await GetTenantNameAsync(tenantId);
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
            _logger.LogError(ex, "发送开票通知失败：模板 {Template}，申请 {RequestNo}", templateCode, request.RequestNo);
        }
    }

    private async Task<IdentityUser> FindReceiverAsync(Guid tenantId)
    {
        // The query runs in the target tenant (its own database) with the multi-tenant filter
        // off; the explicit TenantId predicate then selects the target tenant's users.
        using (_currentTenant.Change(tenantId))
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var users = await _userRepository.GetListAsync(x => x.TenantId == tenantId);
            // All of the tenant's users are loaded and ordered in memory. The earliest
            // CreationTime wins, and the result is null when the tenant has none.
            return users.OrderBy(x => x.CreationTime).FirstOrDefault();
        }
    }

    private async Task<string> GetTenantNameAsync(Guid tenantId)
    {
        var tenant = await _tenantStore.FindAsync(tenantId);
        // When the store has no name, the first 8 hex characters of the id in "N" format are used
        // instead.
        return tenant?.Name ?? tenantId.ToString("N")[..8];
    }
}
