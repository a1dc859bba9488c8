/*
 * Host-side service for subscription orders across all tenants. Reads, cancel and delete lift the
 * multi-tenant data filter so the host can reach any tenant's orders. Creating orders and
 * confirming payment go through the billing manager, with confirmation running inside the order's
 * own tenant context. Business exceptions from these steps are rethrown as localized friendly
 * errors through SaasErrors.ToFriendly. DTOs come from SubscriptionOrderMapping, and
 * FillTenantNamesAsync adds tenant names to them with one batched query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 订阅订单查询与线下确认接口，宿主收费流程（手工开单 + 线下打款 + 人工确认 PaidAmount）
/// 的查询/确认入口。创建与确认收款委托 ITenantBillingManager，取消与删除直接操作订单仓储。
/// </summary>
[Authorize("RenraTia.SubscriptionOrders")]
public class SubscriptionOrdersAppService : RenraTiaAppService, ISubscriptionOrdersAppService
{
    private readonly IRepository<TenantSubscriptionOrder, Guid> _orderRepository;
    private readonly IRepository<Tenant, Guid> _tenantRepository;
    private readonly ITenantBillingManager _billingManager;
    private readonly ISubscriptionExpiryScanner _expiryScanner;
    private readonly IConfiguration _configuration;
    private readonly IDataFilter _dataFilter;

    public SubscriptionOrdersAppService(
        IRepository<TenantSubscriptionOrder, Guid> orderRepository,
        IRepository<Tenant, Guid> tenantRepository,
        ITenantBillingManager billingManager,
        ISubscriptionExpiryScanner expiryScanner,
        IConfiguration configuration,
        IDataFilter dataFilter)
    {
        _orderRepository = orderRepository;
        _tenantRepository = tenantRepository;
        _billingManager = billingManager;
        _expiryScanner = expiryScanner;
        _configuration = configuration;
        _dataFilter = dataFilter;
    }

    public virtual async Task<PagedResultDto<SubscriptionOrderDto>> GetListAsync(GetSubscriptionOrdersInput input)
    {
        // Lifts the tenant filter for the whole method so every tenant's orders are visible; the
        // input filters are then applied on top.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var query = await _orderRepository.GetQueryableAsync();

            if (input.TenantId.HasValue)
            {
                query = query.Where(x => x.TenantId == input.TenantId.Value);
            }

            if (input.Status.HasValue)
            {
                // An int that is not a defined status simply matches no orders.
                var status = (SubscriptionOrderStatus)input.Status.Value;
                query = query.Where(x => x.Status == status);
            }

            if (!input.FilterText.IsNullOrWhiteSpace())
            {
                var filter = input.FilterText!;
                // Matches a substring of the order number, edition name or edition code. Unlike
                // the reconciliation ledger, it does not search the payment method or trim the
                // text.
                query = query.Where(x => x.OrderNo.Contains(filter) || x.EditionName.Contains(filter) || x.EditionCode.Contains(filter));
            }

            var totalCount = await AsyncExecuter.CountAsync(query);
            // The count runs on the unpaged query so totalCount covers all matches. Pages list the
            // newest CreationTime first.
            var items = await AsyncExecuter.ToListAsync(
                query.OrderByDescending(x => x.CreationTime).Skip(input.SkipCount).Take(input.MaxResultCount));
            var dtos = items.Select(SubscriptionOrderMapping.ToDto).ToList();

            await FillTenantNamesAsync(dtos);

            return new PagedResultDto<SubscriptionOrderDto>(totalCount, dtos);
        }
    }

    public virtual async Task<SubscriptionOrderDto> GetAsync(Guid id)
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var order = await _orderRepository.GetAsync(id);
            var dto = SubscriptionOrderMapping.ToDto(order);
            await FillTenantNamesAsync(new List<SubscriptionOrderDto> { dto });
            return dto;
        }
    }

    [Authorize("RenraTia.SubscriptionOrders.Manage")]
    public virtual async Task<SubscriptionOrderDto> CreateAsync(CreateSubscriptionOrderDto input)
    {
        try
        {
            // 跨租户手工开单：单据录在输入的租户名下而不是当前宿主上下文。
            var order = await _billingManager.CreateOrderAsync(input.TenantId, input.EditionId, input.Months, input.Remark);
            var dto = SubscriptionOrderMapping.ToDto(order);
            await FillTenantNamesAsync(new List<SubscriptionOrderDto> { dto });
            return dto;
        }
        catch (BusinessException exception)
        {
            throw SaasErrors.ToFriendly(exception, L);
        }
    }

    [Authorize("RenraTia.SubscriptionOrders.Manage")]
    public virtual async Task<SubscriptionOrderDto> ConfirmPaymentAsync(Guid id, ConfirmOrderPaymentDto input)
    {
        TenantSubscriptionOrder order;
        // Only loading the order needs the filter lifted; all later work happens outside that
        // scope.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            order = await _orderRepository.GetAsync(id);
        }

        // An order that is no longer pending is returned as it is, so a repeated confirmation does
        // nothing instead of failing.
        if (!order.IsPending)
        {
            return SubscriptionOrderMapping.ToDto(order);
        }

        // A null remark in the input keeps the existing remark.
        order.Annotate(input.Remark ?? order.Remark);

        try
        {
            // Makes the order's tenant the current tenant for the billing call, so it runs as that
            // tenant rather than as the host.
            using (CurrentTenant.Change(order.TenantId))
            {
                // Omitted fields take defaults: the order's full Amount as the paid amount and
                // 'Manual' as the method.
                await _billingManager.ConfirmPaymentAsync(
                    order,
                    input.PaidAmount ?? order.Amount,
                    input.PaymentMethod ?? "Manual",
                    input.ExternalOrderNo);
            }
        }
        catch (BusinessException exception)
        {
            throw SaasErrors.ToFriendly(exception, L);
        }

        // The DTO reads the same order instance that was passed to the billing manager, so it
        // shows any changes that call made to it.
        var dto = SubscriptionOrderMapping.ToDto(order);
        await FillTenantNamesAsync(new List<SubscriptionOrderDto> { dto });
        return dto;
    }

    [Authorize("RenraTia.SubscriptionOrders.Manage")]
    public virtual async Task<SubscriptionOrderDto> CancelAsync(Guid id)
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var order = await _orderRepository.GetAsync(id);
            try
            {
                // A BusinessException from Cancel is rethrown as a friendly error, and the update
                // below is then never reached.
                order.Cancel("宿主取消");
            }
            catch (BusinessException exception)
            {
                throw SaasErrors.ToFriendly(exception, L);
            }

            // autoSave writes the change at once instead of waiting for the unit of work to end.
            await _orderRepository.UpdateAsync(order, autoSave: true);
            return SubscriptionOrderMapping.ToDto(order);
        }
    }

    [Authorize("RenraTia.SubscriptionOrders.Manage")]
    public virtual async Task DeleteAsync(Guid id)
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            // Deletes by id with the tenant filter lifted, so an order of any tenant can be
            // removed.
            await _orderRepository.DeleteAsync(id);
        }
    }

    [Authorize("RenraTia.SubscriptionOrders.Manage")]
    public virtual async Task<string> RunExpiryScanAsync()
    {
        var configuredFallback = _configuration["Saas:FallbackEditionCode"];
        // A missing or blank Saas:FallbackEditionCode falls back to the edition code 'free'.
        var fallbackEdition = configuredFallback.IsNullOrWhiteSpace() ? "free" : configuredFallback!;
        var result = await _expiryScanner.ScanAsync(fallbackEdition);
        return result.ToString();
    }

    /// <summary>
    /// 租户名称查询走宿主上下文（这里不在任何 Change 包裹内），
    /// 跨租户订单列表也能拿到名称，而不是把租户名冗余进订单表。
    /// </summary>
    private async Task FillTenantNamesAsync(List<SubscriptionOrderDto> dtos)
    {
        // Skips orders without a tenant and removes duplicate ids, so one tenant query serves the
        // whole list; if no ids remain, the query is skipped entirely.
        var tenantIds = dtos.Where(x => x.TenantId.HasValue).Select(x => x.TenantId!.Value).Distinct().ToList();
        if (tenantIds.Count == 0)
        {
            return;
        }

        var tenants = await _tenantRepository.GetListAsync(x => tenantIds.Contains(x.Id));
        var names = tenants.ToDictionary(x => x.Id, x => x.Name);
        foreach (var dto in dtos)
        {
            // A tenant id with no matching tenant row leaves TenantName unset.
            if (dto.TenantId.HasValue && names.TryGetValue(dto.TenantId.Value, out var name))
            {
                dto.TenantName = name;
            }
        }
    }
}
