/*
 * Lets admins list, read, create, update and delete tenant editions, which carry user, storage,
 * textbook and organization unit quotas plus a monthly price and trial days. Create and update
 * both run the code through a uniqueness check before touching the entity, with update excluding
 * the edition itself. Delete refuses while any subscription still references the edition. Every
 * result goes through one mapper, so list and single reads return the same shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 租户套餐管理。
/// 删除套餐前先确认没有订阅在引用它，避免留下无归属的订阅。
/// </summary>
[Authorize("RenraTia.TenantEditions")]
public class EditionsAppService : RenraTiaAppService, IEditionsAppService
{
    private readonly IRepository<TenantEdition, Guid> _editionRepository;
    private readonly IRepository<TenantSubscription, Guid> _subscriptionRepository;

    public EditionsAppService(
        IRepository<TenantEdition, Guid> editionRepository,
        IRepository<TenantSubscription, Guid> subscriptionRepository)
    {
        _editionRepository = editionRepository;
        _subscriptionRepository = subscriptionRepository;
    }

    public virtual async Task<List<TenantEditionDto>> GetListAsync()
    {
        var query = await _editionRepository.GetQueryableAsync();
        // Ties on Sort are broken by Code, so editions with equal Sort values still come in a
        // fixed order.
        var editions = await AsyncExecuter.ToListAsync(
            query.OrderBy(x => x.Sort).ThenBy(x => x.Code));

        return editions.Select(ToDto).ToList();
    }

    public virtual async Task<TenantEditionDto> GetAsync(Guid id)
    {
        // GetAsync throws for an unknown id rather than returning null.
        return ToDto(await _editionRepository.GetAsync(id));
    }

    [Authorize("RenraTia.TenantEditions.Manage")]
    public virtual async Task<TenantEditionDto> CreateAsync(CreateUpdateTenantEditionDto input)
    {
        // A null excludeId makes every existing edition count as a clash.
        await EnsureCodeUniqueAsync(input.Code, null);

        var edition = new TenantEdition(
            GuidGenerator.Create(),
            input.Code,
            input.Name,
            input.MaxUsers,
            input.MaxStorageMb,
            input.MaxTextbooks,
            input.MaxOrganizationUnits,
            input.MonthlyPrice,
            input.TrialDays,
            input.Description,
            input.IsActive,
            input.Sort);

        await _editionRepository.InsertAsync(edition, autoSave: true);
        return ToDto(edition);
    }

    [Authorize("RenraTia.TenantEditions.Manage")]
    public virtual async Task<TenantEditionDto> UpdateAsync(Guid id, CreateUpdateTenantEditionDto input)
    {
        // Passing its own id lets an edition keep its code; only a different edition with that
        // code raises an error.
        await EnsureCodeUniqueAsync(input.Code, id);

        var edition = await _editionRepository.GetAsync(id);
        edition.Update(
            input.Code,
            input.Name,
            input.MaxUsers,
            input.MaxStorageMb,
            input.MaxTextbooks,
            input.MaxOrganizationUnits,
            input.MonthlyPrice,
            input.TrialDays,
            input.Description,
            input.IsActive,
            input.Sort);

        await _editionRepository.UpdateAsync(edition, autoSave: true);
        return ToDto(edition);
    }

    [Authorize("RenraTia.TenantEditions.Manage")]
    public virtual async Task DeleteAsync(Guid id)
    {
        // Subscriptions belong to tenants, so the tenant filter is lifted to count them all.
        using var _ = DataFilter.Disable<IMultiTenant>();
        var query = await _subscriptionRepository.GetQueryableAsync();
        // With 3 subscriptions on this edition the call throws EditionInUse carrying count 3, and
        // nothing is deleted.
        var count = await AsyncExecuter.CountAsync(query.Where(x => x.EditionId == id));
        if (count > 0)
        {
            throw new BusinessException("RenraTia:Saas:EditionInUse")
                .WithData("count", count);
        }

        await _editionRepository.DeleteAsync(id);
    }

    /// <summary>
    /// Trims and lower-cases the code, so " Pro " is checked as "pro" against stored codes as they
    /// stand. A null or blank code returns early, and no uniqueness rule applies to it.
    /// </summary>
    private async Task EnsureCodeUniqueAsync(string? code, Guid? excludeId)
    {
        var normalized = (code ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized.Length == 0)
        {
            return;
        }

        var exists = await _editionRepository.AnyAsync(x => x.Code == normalized && x.Id != excludeId);
        if (exists)
        {
            throw new BusinessException("RenraTia:Saas:EditionCodeExists")
                .WithData("code", normalized);
        }
    }

    private static TenantEditionDto ToDto(TenantEdition e) => new()
    {
        Id = e.Id,
        Code = e.Code,
        Name = e.Name,
        Description = e.Description,
        MaxUsers = e.MaxUsers,
        MaxStorageMb = e.MaxStorageMb,
        MaxTextbooks = e.MaxTextbooks,
        MaxOrganizationUnits = e.MaxOrganizationUnits,
        MonthlyPrice = e.MonthlyPrice,
        TrialDays = e.TrialDays,
        IsActive = e.IsActive,
        Sort = e.Sort,
        CreationTime = e.CreationTime,
    };
}
