/*
 * Serves a tenant's billing page. GetOverviewAsync combines three things into one DTO: a quota
 * snapshot with usage percentages, the active editions in Sort order, and the newest orders. Order
 * creation is handed to the billing manager. Cancellation changes the loaded entity and saves it
 * straight away. In both cases, domain BusinessExceptions are rethrown through
 * SaasErrors.ToFriendly with the localizer. Orders are capped to the newest 50 entries and
 * statements to the newest 12.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using RenraTia.Platform;

namespace RenraTia.Platform.Saas;

/// <summary>
/// Every method on this service requires the RenraTia.MySubscription policy.
/// </summary>
[Authorize("RenraTia.MySubscription")]
public class TenantBillingAppService : RenraTiaAppService, ITenantBillingAppService
{
    private readonly IRepository<TenantSubscriptionOrder, Guid> _orderRepository;
    private readonly IRepository<TenantEdition, Guid> _editionRepository;
    private readonly IRepository<BillingStatement, Guid> _statementRepository;
    private readonly ITenantBillingManager _billingManager;
    private readonly ITenantQuotaService _quotaService;

    public TenantBillingAppService(
        IRepository<TenantSubscriptionOrder, Guid> orderRepository,
        IRepository<TenantEdition, Guid> editionRepository,
        IRepository<BillingStatement, Guid> statementRepository,
        ITenantBillingManager billingManager,
        ITenantQuotaService quotaService)
    {
        _orderRepository = orderRepository;
        _editionRepository = editionRepository;
        _statementRepository = statementRepository;
        _billingManager = billingManager;
        _quotaService = quotaService;
    }

    public virtual async Task<TenantBillingOverviewDto> GetOverviewAsync()
    {
        var quota = await GetQuotaAsync();
        // The active filter runs in the repository query; the ordering by Sort and the mapping
        // happen in memory afterwards.
        var editions = (await _editionRepository.GetListAsync(x => x.IsActive))
            .OrderBy(x => x.Sort).Select(ToEditionDto).ToList();
        return new TenantBillingOverviewDto
        {
            Quota = quota,
            Editions = editions,
            Orders = await GetMyOrdersAsync()
        };
    }

    public virtual async Task<SubscriptionOrderDto> PlaceOrderAsync(PlaceSubscriptionOrderDto input)
    {
        var tenantId = CurrentTenant.Id;
        // The host context has no tenant id and is refused before the billing manager is called.
        // Past this check, tenantId.Value is always present.
        if (tenantId == null)
        {
            throw new BusinessException("RenraTia:Saas:HostCannotOrder");
        }

        try
        {
            var order = await _billingManager.CreateOrderAsync(tenantId.Value, input.EditionId, input.Months, input.Remark);
            return SubscriptionOrderMapping.ToDto(order);
        }
        catch (BusinessException ex)
        {
            // Only BusinessException is converted; any other exception from the manager or the
            // mapping propagates unchanged.
            throw SaasErrors.ToFriendly(ex, L);
        }
    }

    public virtual async Task<List<SubscriptionOrderDto>> GetMyOrdersAsync()
    {
        // Loads every order the repository returns, then sorts by CreationTime in memory and keeps
        // the newest 50.
        var list = await _orderRepository.GetListAsync();
        return list.OrderByDescending(x => x.CreationTime)
            .Take(50)
            .Select(SubscriptionOrderMapping.ToDto)
            .ToList();
    }

    public virtual async Task<List<BillingStatementDto>> GetMyStatementsAsync()
    {
        // 按账期倒序
        var list = await _statementRepository.GetListAsync();
        // At most 12 statements are returned.
        return list.OrderByDescending(x => x.PeriodMonth).Take(12).Select(BillingStatementMapping.ToDto).ToList();
    }

    public virtual async Task<SubscriptionOrderDto> CancelMyOrderAsync(Guid id)
    {
        // GetAsync throws when no order has this id, so Cancel is never reached for a missing
        // order.
        var order = await _orderRepository.GetAsync(id);
        try
        {
            // Cancel may reject the change with a BusinessException. The order is saved only when
            // Cancel succeeds.
            order.Cancel("租户主动取消");
        }
        catch (BusinessException ex)
        {
            throw SaasErrors.ToFriendly(ex, L);
        }

        // autoSave writes the change immediately, before the DTO is built from the same entity.
        await _orderRepository.UpdateAsync(order, autoSave: true);
        return SubscriptionOrderMapping.ToDto(order);
    }

    private async Task<TenantQuotaSnapshotDto> GetQuotaAsync()
    {
        // Only users, storage and textbooks get a usage percentage; organization units do not.
        // Storage is compared in bytes: MaxStorageMb 1024 becomes 1,073,741,824 bytes, so
        // 536,870,912 bytes used gives 50.
        var snapshot = await _quotaService.GetSnapshotAsync(null, true);
        return new TenantQuotaSnapshotDto
        {
            TenantId = snapshot.TenantId,
            EditionId = snapshot.EditionId,
            EditionCode = snapshot.EditionCode,
            EditionName = snapshot.EditionName,
            MaxUsers = snapshot.MaxUsers,
            MaxStorageMb = snapshot.MaxStorageMb,
            MaxTextbooks = snapshot.MaxTextbooks,
            MaxOrganizationUnits = snapshot.MaxOrganizationUnits,
            CurrentUsers = snapshot.CurrentUsers,
            CurrentTextbooks = snapshot.CurrentTextbooks,
            CurrentOrganizationUnits = snapshot.CurrentOrganizationUnits,
            CurrentStorageBytes = snapshot.CurrentStorageBytes,
            StartTime = snapshot.StartTime,
            EndTime = snapshot.EndTime,
            IsTrial = snapshot.IsTrial,
            IsExpired = snapshot.IsExpired,
            HasEdition = snapshot.HasEdition,
            RemainingDays = snapshot.RemainingDays,
            UserUsagePercent = Percent(snapshot.CurrentUsers, snapshot.MaxUsers),
            StorageUsagePercent = Percent(snapshot.CurrentStorageBytes, snapshot.MaxStorageMb * 1024L * 1024L),
            TextbookUsagePercent = Percent(snapshot.CurrentTextbooks, snapshot.MaxTextbooks)
        };
    }

    private static int Percent(long current, long limit)
    {
        // A limit of zero or less yields -1 without dividing, so a zero limit never reaches the
        // division.
        if (limit <= 0) return -1; // 不限额
        // Math.Round uses banker's rounding by default. For example, 45 of 200 is 22.5 and rounds
        // to 22, while 91 of 200 is 45.5 and rounds to 46. Usage above the limit gives values over
        // 100.
        return (int)Math.Round(current * 100.0 / limit);
    }

    private static TenantEditionDto ToEditionDto(TenantEdition x) => new()
    {
        Id = x.Id,
        Code = x.Code,
        Name = x.Name,
        Description = x.Description,
        MaxUsers = x.MaxUsers,
        MaxStorageMb = x.MaxStorageMb,
        MaxTextbooks = x.MaxTextbooks,
        MaxOrganizationUnits = x.MaxOrganizationUnits,
        MonthlyPrice = x.MonthlyPrice,
        TrialDays = x.TrialDays,
        IsActive = x.IsActive,
        Sort = x.Sort,
        CreationTime = x.CreationTime
    };
}
