/*
 * Serves host-side management of the domains bound to each tenant's entry points, with every
 * method running under the host context. Creation and edits go through TenantDomainManager, which
 * on create also receives whether the tenant counts as a platform tenant. Reads query the domain
 * repository directly and attach tenant names from a separately built id-to-name map.
 * GetEntryLinksAsync reuses the sorted domain list to pick one host per entry type for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Permissions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;

namespace RenraTia.MultiTenancy;

/// <summary>
/// 租户域名管理（宿主侧）：维护各租户每个入口绑定的域名。
/// </summary>
[Authorize(RenraTiaPermissions.TenantDomains.Default)]
public class TenantDomainAppService : RenraTiaAppService, ITenantDomainAppService
{
    private readonly IRepository<TenantDomain, Guid> _domainRepository;
    private readonly TenantDomainManager _domainManager;
    private readonly ITenantRepository _tenantRepository;
    private readonly ICurrentTenant _currentTenant;

    /// <summary>
    /// Options value read once in the constructor; only IsPlatformSlug is used from it here.
    /// </summary>
    private readonly TenantDomainSettings _settings;

    public TenantDomainAppService(
        IRepository<TenantDomain, Guid> domainRepository,
        TenantDomainManager domainManager,
        ITenantRepository tenantRepository,
        ICurrentTenant currentTenant,
        IOptions<TenantDomainSettings> settings)
    {
        _domainRepository = domainRepository;
        _domainManager = domainManager;
        _tenantRepository = tenantRepository;
        _currentTenant = currentTenant;
        _settings = settings.Value;
    }

    public virtual async Task<List<TenantDomainDto>> GetListAsync(
        Guid? tenantId = null,
        CancellationToken cancellationToken = default)
    {
        // The host context lets the query cross all tenants; the optional tenantId filter then
        // narrows it.
        using (_currentTenant.Change(null))
        {
            var query = await _domainRepository.GetQueryableAsync();
            if (tenantId.HasValue)
            {
                query = query.Where(x => x.TenantId == tenantId.Value);
            }

            // The sort by tenant, then entry, then host is also what GetEntryLinksAsync relies on
            // when it takes the first row per entry.
            var rows = await AsyncExecuter.ToListAsync(query.OrderBy(x => x.TenantId).ThenBy(x => x.Entry).ThenBy(x => x.Host), cancellationToken);
            // Distinct ids keep the lookup set small, and an empty list makes GetTenantNamesAsync
            // skip the tenant query entirely.
            var names = await GetTenantNamesAsync(rows.Select(x => x.TenantId).Distinct().ToList(), cancellationToken);
            return rows.Select(x => MapToDto(x, names)).ToList();
        }
    }

    public virtual async Task<TenantDomainDto> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using (_currentTenant.Change(null))
        {
            // The repository's GetAsync throws when the id does not exist, so no null check
            // follows.
            var entity = await _domainRepository.GetAsync(id, cancellationToken: cancellationToken);
            var names = await GetTenantNamesAsync(new List<Guid> { entity.TenantId }, cancellationToken);
            return MapToDto(entity, names);
        }
    }

    [Authorize(RenraTiaPermissions.TenantDomains.Manage)]
    public virtual async Task<TenantDomainDto> CreateAsync(
        CreateUpdateTenantDomainDto input,
        CancellationToken cancellationToken = default)
    {
        using (_currentTenant.Change(null))
        {
            // Fails early with business error RenraTia:040001, carrying the tenant id, when the
            // tenant does not exist; the found tenant's name is reused for the returned DTO.
            var tenant = await _tenantRepository.FindAsync(input.TenantId, cancellationToken: cancellationToken);
            if (tenant == null)
            {
                throw new BusinessException("RenraTia:040001")
                    .WithData("tenantId", input.TenantId);
            }

            // Worked out before creation and passed to the manager; the update path takes no such
            // argument.
            var isPlatformTenant = await IsPlatformTenantAsync(input.TenantId, cancellationToken);
            var entity = await _domainManager.CreateAsync(
                input.TenantId, input.Host, input.Entry, input.IsActive, input.IsPrimary, isPlatformTenant);

            // 证书到期 / 跳转目标两个运维字段 Create 时允许一并填写，在已创建的记录上再更新一次。
            if (input.CertificateExpiresAt.HasValue || !string.IsNullOrWhiteSpace(input.RedirectToHost))
            {
                // This second call resends the same host, entry and flags together with the two
                // extra fields; it runs only when one of them was supplied, so a plain create
                // costs one manager call.
                entity = await _domainManager.UpdateAsync(
                    entity.Id, input.Host, input.Entry, input.IsActive, input.IsPrimary,
                    input.RedirectToHost, input.CertificateExpiresAt);
            }

            return MapToDto(entity, new Dictionary<Guid, string> { [entity.TenantId] = tenant.Name });
        }
    }

    [Authorize(RenraTiaPermissions.TenantDomains.Manage)]
    public virtual async Task<TenantDomainDto> UpdateAsync(
        Guid id,
        CreateUpdateTenantDomainDto input,
        CancellationToken cancellationToken = default)
    {
        using (_currentTenant.Change(null))
        {
            // Unlike create, the tenant's existence is not checked here; the tenant id for the
            // name lookup comes from the stored entity.
            var entity = await _domainManager.UpdateAsync(
                id, input.Host, input.Entry, input.IsActive, input.IsPrimary,
                input.RedirectToHost, input.CertificateExpiresAt);
            var names = await GetTenantNamesAsync(new List<Guid> { entity.TenantId }, cancellationToken);
            return MapToDto(entity, names);
        }
    }

    [Authorize(RenraTiaPermissions.TenantDomains.Manage)]
    public virtual async Task SetActiveAsync(Guid id, bool isActive, CancellationToken cancellationToken = default)
    {
        using (_currentTenant.Change(null))
        {
            await _domainManager.SetActiveAsync(id, isActive);
        }
    }

    [Authorize(RenraTiaPermissions.TenantDomains.Manage)]
    public virtual async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using (_currentTenant.Change(null))
        {
            await _domainManager.DeleteAsync(id);
        }
    }

    public virtual async Task<List<TenantEntryLinkDto>> GetEntryLinksAsync(
        Guid tenantId,
        CancellationToken cancellationToken = default)
    {
        // Goes through GetListAsync, which switches to the host and returns this tenant's rows
        // sorted by entry, then host.
        var rows = await GetListAsync(tenantId, cancellationToken);
        // Display names per entry type; an entry type missing here falls back to its enum name.
        var names = new Dictionary<TenantEntryType, string>
        {
            [TenantEntryType.Admin] = "后台",
            [TenantEntryType.Teacher] = "教师端",
            [TenantEntryType.Student] = "学生端",
            [TenantEntryType.Official] = "官网",
        };

        // Keeps the first row of each entry group, which is the alphabetically first host whatever
        // its IsPrimary or IsActive; for example, hosts b.example and a.example on Admin yield
        // a.example. IsBound then reflects only that row's IsActive.
        return rows
            .GroupBy(x => x.Entry)
            .Select(g => g.First())
            .OrderBy(x => x.Entry)
            .Select(x => new TenantEntryLinkDto
            {
                Entry = x.Entry,
                EntryName = names.TryGetValue(x.Entry, out var name) ? name : x.Entry.ToString(),
                Host = x.Host,
                IsBound = x.IsActive,
            })
            .ToList();
    }

    /// <summary>
    /// True when any existing domain of the tenant is already flagged as a platform domain;
    /// otherwise the tenant's name is checked with IsPlatformSlug, and a missing tenant gives
    /// false.
    /// </summary>
    private async Task<bool> IsPlatformTenantAsync(Guid tenantId, CancellationToken cancellationToken)
    {
        if (await _domainRepository.AnyAsync(x => x.TenantId == tenantId && x.IsPlatformDomain, cancellationToken))
        {
            return true;
        }

        var tenant = await _tenantRepository.FindAsync(tenantId, cancellationToken: cancellationToken);
        return tenant != null && _settings.IsPlatformSlug(tenant.Name);
    }

    /// <summary>
    /// Loads the full tenant list and filters it in memory to the requested ids; ids with no tenant
    /// are simply absent from the map.
    /// </summary>
    private async Task<Dictionary<Guid, string>> GetTenantNamesAsync(List<Guid> tenantIds, CancellationToken cancellationToken)
    {
        if (tenantIds.Count == 0)
        {
            return new Dictionary<Guid, string>();
        }

        var tenants = await _tenantRepository.GetListAsync(cancellationToken: cancellationToken);
        return tenants.Where(x => tenantIds.Contains(x.Id)).ToDictionary(x => x.Id, x => x.Name);
    }

    /// <summary>
    /// Copies entity fields into the DTO; TenantName is null when the tenant id is not in names.
    /// </summary>
    private static TenantDomainDto MapToDto(TenantDomain entity, Dictionary<Guid, string> names) => new()
    {
        Id = entity.Id,
        TenantId = entity.TenantId,
        TenantName = names.TryGetValue(entity.TenantId, out var name) ? name : null,
        Host = entity.Host,
        Entry = entity.Entry,
        IsPrimary = entity.IsPrimary,
        IsActive = entity.IsActive,
        IsPlatformDomain = entity.IsPlatformDomain,
        RedirectToHost = entity.RedirectToHost,
        CertificateExpiresAt = entity.CertificateExpiresAt,
        LastResolveFailedAt = entity.LastResolveFailedAt,
        CreationTime = entity.CreationTime,
    };
}
