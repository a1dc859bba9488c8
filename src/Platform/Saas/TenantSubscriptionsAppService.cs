/*
 * Back-office operations on tenant subscriptions across all tenants: paged search, lookup of a
 * tenant's latest subscription, save (create or switch edition and renew), cancel and delete, plus
 * a tenant list and a quota report. Reads and writes disable the IMultiTenant data filter inside a
 * using block, so queries see every tenant's rows and not only the current tenant's. Subscriptions
 * hold only edition and tenant ids. Every method converts entities through ToDto and then fills in
 * edition and tenant names from their own repositories. Quota figures come from the quota service,
 * and Percent turns them into usage percentages.
 */
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;

namespace RenraTia.Platform.Saas;

/// <summary>
/// Any caller needs this class-level permission; the save, cancel and delete methods also require
/// the Manage permission.
/// </summary>
[Authorize("RenraTia.TenantSubscriptions")]
public class TenantSubscriptionsAppService : RenraTiaAppService, ITenantSubscriptionsAppService
{
    private readonly IRepository<TenantSubscription, Guid> _subscriptionRepository;
    private readonly IRepository<TenantEdition, Guid> _editionRepository;
    private readonly IRepository<Tenant, Guid> _tenantRepository;
    private readonly ITenantQuotaService _quotaService;
    /// <summary>
    /// Each Disable call lasts only until its using block ends, so the filter is on again after
    /// every method returns.
    /// </summary>
    private readonly IDataFilter _dataFilter;

    public TenantSubscriptionsAppService(
        IRepository<TenantSubscription, Guid> subscriptionRepository,
        IRepository<TenantEdition, Guid> editionRepository,
        IRepository<Tenant, Guid> tenantRepository,
        ITenantQuotaService quotaService,
        IDataFilter dataFilter)
    {
        _subscriptionRepository = subscriptionRepository;
        _editionRepository = editionRepository;
        _tenantRepository = tenantRepository;
        _quotaService = quotaService;
        _dataFilter = dataFilter;
    }

    /// <summary>
    /// Filters are composed on one IQueryable. The count is taken before paging, and names are
    /// loaded for the current page only.
    /// </summary>
    public virtual async Task<PagedResultDto<TenantSubscriptionDto>> GetListAsync(GetTenantSubscriptionsInput input)
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            // Taken once, so the IsExpired filter and the IsExpired and RemainingDays values in
            // each DTO use the same instant.
            var now = DateTime.UtcNow;
            var query = await _subscriptionRepository.GetQueryableAsync();

            if (input.EditionId.HasValue)
            {
                query = query.Where(x => x.EditionId == input.EditionId.Value);
            }

            if (input.IsExpired.HasValue)
            {
                // The two branches are exact complements. A null EndTime means no end, so an
                // Active subscription with no end is never counted as expired.
                query = input.IsExpired.Value
                    ? query.Where(x => (x.Status != TenantSubscriptionStatus.Active) ||
                                       (x.EndTime != null && x.EndTime < now))
                    : query.Where(x => x.Status == TenantSubscriptionStatus.Active &&
                                       (x.EndTime == null || x.EndTime >= now));
            }

            // Subscriptions with a null TenantId can match only by edition name or code. If
            // neither id list matches anything, the query returns an empty page.
            if (!input.FilterText.IsNullOrWhiteSpace())
            {
                var filter = input.FilterText;
                // 按名称模糊匹配时先解析出匹配的租户/版本 Id 集合，订阅本身只持有 Id
                var matchedEditionIds = await AsyncExecuter.ToListAsync(
                    (await _editionRepository.GetQueryableAsync())
                        .Where(e => e.Name.Contains(filter) || e.Code.Contains(filter))
                        .Select(e => e.Id));
                var matchedTenantIds = await AsyncExecuter.ToListAsync(
                    (await _tenantRepository.GetQueryableAsync())
                        .Where(t => t.Name.Contains(filter))
                        .Select(t => t.Id));
                // The id lists are already loaded into memory, so Contains is sent to the database
                // as an IN list on the subscription query.
                query = query.Where(x =>
                    (x.TenantId.HasValue && matchedTenantIds.Contains(x.TenantId.Value)) ||
                    matchedEditionIds.Contains(x.EditionId));
            }

            // Counted before Skip and Take, so the total covers every filtered row and not just
            // the current page.
            var totalCount = await AsyncExecuter.CountAsync(query);
            // Newest StartTime first. SkipCount and MaxResultCount come straight from the input.
            var items = await AsyncExecuter.ToListAsync(
                query.OrderByDescending(x => x.StartTime)
                    .Skip(input.SkipCount)
                    .Take(input.MaxResultCount));

            // 版本 / 租户名称：批量加载，避免 N+1（订阅的租户 Id 可能为空，对应平台级）
            var editionIds = items.Select(x => x.EditionId).Distinct().ToList();
            // An edition id with no row leaves EditionCode and EditionName null on the DTO and
            // raises no error.
            var editionMap = (await AsyncExecuter.ToListAsync(
                    (await _editionRepository.GetQueryableAsync()).Where(e => editionIds.Contains(e.Id))))
                .ToDictionary(e => e.Id, e => e);
            var tenantIds = items.Where(x => x.TenantId.HasValue).Select(x => x.TenantId!.Value)
                .Distinct().ToList();
            var nameMap = (await AsyncExecuter.ToListAsync(
                    (await _tenantRepository.GetQueryableAsync()).Where(t => tenantIds.Contains(t.Id))))
                .ToDictionary(t => t.Id, t => t.Name);

            var dtos = items.Select(x =>
            {
                var dto = ToDto(x, now);
                if (editionMap.TryGetValue(x.EditionId, out var edition))
                {
                    dto.EditionCode = edition.Code;
                    dto.EditionName = edition.Name;
                }
                if (x.TenantId.HasValue)
                {
                    if (nameMap.TryGetValue(x.TenantId.Value, out var tenantName))
                    {
                        dto.TenantName = tenantName;
                    }
                    else
                    {
                        // When the tenant row is missing, the name becomes "#" plus the first
                        // eight hex digits of the id, for example "#3f2a9c01". Subscriptions with
                        // a null TenantId keep a null TenantName.
                        dto.TenantName = $"#{x.TenantId.Value:N}".Substring(0, 9);
                    }
                }
                return dto;
            }).ToList();

            return new PagedResultDto<TenantSubscriptionDto>(totalCount, dtos);
        }
    }

    /// <summary>
    /// Loads all of the tenant's subscriptions and keeps the one with the latest StartTime. Returns
    /// null when the tenant has none. Missing edition or tenant rows leave their name fields null.
    /// </summary>
    public virtual async Task<TenantSubscriptionDto?> GetByTenantAsync(Guid tenantId)
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var subscriptions = await _subscriptionRepository.GetListAsync(x => x.TenantId == tenantId);
            var latest = subscriptions.OrderByDescending(x => x.StartTime).FirstOrDefault();
            if (latest == null)
            {
                return null;
            }

            var dto = ToDto(latest, DateTime.UtcNow);
            var edition = await _editionRepository.FindAsync(latest.EditionId);
            dto.EditionCode = edition?.Code;
            dto.EditionName = edition?.Name;

            var tenant = await _tenantRepository.FindAsync(tenantId);
            dto.TenantName = tenant?.Name;

            return dto;
        }
    }

    /// <summary>
    /// Both referenced rows are checked before any write. With an Id it updates that subscription.
    /// Otherwise it reuses the tenant's latest subscription and creates one only when the tenant
    /// has none.
    /// </summary>
    [Authorize("RenraTia.TenantSubscriptions.Manage")]
    public virtual async Task<TenantSubscriptionDto> SaveAsync(SaveTenantSubscriptionDto input)
    {
        // 前置校验：版本 / 租户必须存在，避免写入悬空引用或 500
        var editionExists = await _editionRepository.FindAsync(input.EditionId) != null;
        if (!editionExists)
        {
            throw new BusinessException("RenraTia:Saas:EditionNotFound");
        }
        var tenantExists = await _tenantRepository.FindAsync(input.TenantId) != null;
        if (!tenantExists)
        {
            throw new BusinessException("RenraTia:Saas:TenantNotFound");
        }

        bool isNew = false;

        TenantSubscription subscription;
        using (_dataFilter.Disable<IMultiTenant>())
        {
            if (input.Id.HasValue)
            {
                // GetAsync throws when no subscription has this id.
                subscription = await _subscriptionRepository.GetAsync(input.Id.Value);
            }
            else
            {
                // 查找该租户最新的订阅切换版本，没有则新建
                var subscriptions = await _subscriptionRepository.GetListAsync(x => x.TenantId == input.TenantId);
                subscription = subscriptions.OrderByDescending(x => x.StartTime).FirstOrDefault()!;
                if (subscription == null)
                {
                    // The constructor's values are set again just below, so new and existing
                    // subscriptions go through the same ChangeEdition, Renew and Annotate calls.
                    subscription = new TenantSubscription(
                        GuidGenerator.Create(),
                        input.TenantId,
                        input.EditionId,
                        input.StartTime == default ? DateTime.UtcNow : input.StartTime,
                        input.EndTime,
                        input.IsTrial,
                        input.Remark);
                    isNew = true;
                }
            }

            // 更新订阅
            subscription.ChangeEdition(input.EditionId);
            // A default StartTime means none was given and is replaced with the current UTC time.
            subscription.Renew(
                input.StartTime == default ? DateTime.UtcNow : input.StartTime,
                input.EndTime,
                input.IsTrial);
            subscription.Annotate(input.Remark);

            // isNew decides between Insert and Update. autoSave writes the change at once instead
            // of waiting for the unit of work to end.
            if (isNew)
            {
                await _subscriptionRepository.InsertAsync(subscription, autoSave: true);
            }
            else
            {
                await _subscriptionRepository.UpdateAsync(subscription, autoSave: true);
            }
        }

        // The result's IsExpired and RemainingDays are computed against a fresh UtcNow, after the
        // write.
        var result = ToDto(subscription, DateTime.UtcNow);
        var edition = await _editionRepository.FindAsync(subscription.EditionId);
        result.EditionCode = edition?.Code;
        result.EditionName = edition?.Name;
        var subTenant = await _tenantRepository.FindAsync(input.TenantId);
        result.TenantName = subTenant?.Name;

        return result;
    }

    /// <summary>
    /// The subscription's Cancel method changes its state, and the save happens at once. The
    /// returned DTO reflects the cancelled state through IsEffective.
    /// </summary>
    [Authorize("RenraTia.TenantSubscriptions.Manage")]
    public virtual async Task<TenantSubscriptionDto> CancelAsync(Guid id)
    {
        TenantSubscription subscription;
        using (_dataFilter.Disable<IMultiTenant>())
        {
            subscription = await _subscriptionRepository.GetAsync(id);
            subscription.Cancel();
            await _subscriptionRepository.UpdateAsync(subscription, autoSave: true);
        }
        return ToDto(subscription, DateTime.UtcNow);
    }

    /// <summary>
    /// With the filter off, a subscription belonging to any tenant can be deleted by id.
    /// </summary>
    [Authorize("RenraTia.TenantSubscriptions.Manage")]
    public virtual async Task DeleteAsync(Guid id)
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            await _subscriptionRepository.DeleteAsync(id);
        }
    }

    /// <summary>
    /// The quota report of the given tenant (the current one when null), with its usage counts.
    /// </summary>
    public virtual async Task<TenantQuotaSnapshotDto> GetQuotaAsync(Guid? tenantId)
    {
        var snapshot = await _quotaService.GetSnapshotAsync(tenantId, true);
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

    /// <summary>
    /// Loads every tenant and every subscription into memory. HasSubscription is true whenever any
    /// subscription row names the tenant, whatever its status or end time.
    /// </summary>
    public virtual async Task<List<TenantLookupDto>> GetTenantsAsync()
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var tenants = await _tenantRepository.GetListAsync();
            var subscriptions = await _subscriptionRepository.GetListAsync();
            var subscribed = subscriptions.Select(x => x.TenantId).Where(x => x.HasValue).ToHashSet();
            return tenants
                .OrderBy(x => x.Name)
                .Select(x => new TenantLookupDto
                {
                    Id = x.Id,
                    Name = x.Name,
                    HasSubscription = subscribed.Contains(x.Id)
                })
                .ToList();
        }
    }

    /// <summary>
    /// Returns -1 when the limit is zero or negative, so callers can tell that no percentage
    /// applies. Math.Round uses round-half-to-even: 3 of 8 users gives 37.5, which rounds to 38.
    /// Usage above the limit is not capped, so 12 of 10 gives 120.
    /// </summary>
    private static int Percent(long current, long limit)
    {
        if (limit <= 0) return -1;
        return (int)Math.Round(current * 100.0 / limit);
    }

    /// <summary>
    /// Status is sent as its integer value, and IsExpired is the inverse of IsEffective at the
    /// given instant. Edition and tenant names are left for the caller to fill in.
    /// </summary>
    private static TenantSubscriptionDto ToDto(TenantSubscription x, DateTime now)
    {
        return new TenantSubscriptionDto
        {
            Id = x.Id,
            TenantId = x.TenantId,
            EditionId = x.EditionId,
            StartTime = x.StartTime,
            EndTime = x.EndTime,
            IsTrial = x.IsTrial,
            Status = (int)x.Status,
            Remark = x.Remark,
            IsExpired = !x.IsEffective(now),
            RemainingDays = x.RemainingDays(now)
        };
    }
}
