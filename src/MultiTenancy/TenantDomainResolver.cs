/*
 * Maps a request host to the tenant that owns its bound domain. ResolveAsync normalizes the host
 * and looks up the domain record outside any current tenant. It then checks that the record is
 * active and that its tenant still exists. Each miss returns early with Found left false and a
 * Reason code, and only a full match fills the tenant name, entry, platform flag and redirect
 * host. Any exception is logged and reported as a miss.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;

namespace RenraTia.MultiTenancy;

/// <summary>
/// 把 Host 翻译为校园（Tenant）id 的实现：每次都从数据库查已绑定的域名及其租户。
/// </summary>
public class TenantDomainResolver : ITenantDomainResolver, ITransientDependency
{
    private readonly IRepository<TenantDomain, Guid> _domainRepository;
    private readonly ITenantRepository _tenantRepository;
    private readonly ICurrentTenant _currentTenant;

    public ILogger<TenantDomainResolver> Logger { get; set; }

    public TenantDomainResolver(
        IRepository<TenantDomain, Guid> domainRepository,
        ITenantRepository tenantRepository,
        ICurrentTenant currentTenant)
    {
        _domainRepository = domainRepository;
        _tenantRepository = tenantRepository;
        _currentTenant = currentTenant;
        // No-op default so logging calls work even when nothing else assigns the property.
        Logger = NullLogger<TenantDomainResolver>.Instance;
    }

    public virtual async Task<TenantDomainResolveResultDto> ResolveAsync(string host, CancellationToken cancellationToken = default)
    {
        var normalizedHost = TenantDomainParser.NormalizeHost(host);
        var result = new TenantDomainResolveResultDto { Host = normalizedHost };
        // An empty normalized host returns at once without touching the database.
        if (normalizedHost.Length == 0)
        {
            result.Reason = "invalid-host";
            return result;
        }

        try
        {
            // Clearing the current tenant lets both lookups see rows of every tenant, not just the
            // caller's, and disposing the scope restores the previous tenant.
            using (_currentTenant.Change(null))
            {
                var entity = await _domainRepository.FindAsync(x => x.Host == normalizedHost, false, cancellationToken);
                if (entity == null)
                {
                    result.Reason = "not-bound";
                    return result;
                }
                if (!entity.IsActive)
                {
                    result.Reason = "disabled";
                    // Disabled domains still report which record and tenant they belong to, unlike
                    // the tenant-not-found case.
                    result.Id = entity.Id;
                    result.TenantId = entity.TenantId;
                    return result;
                }

                var tenant = await _tenantRepository.FindAsync(entity.TenantId, true, cancellationToken);
                if (tenant == null)
                {
                    result.Reason = "tenant-not-found";
                    return result;
                }

                result.Found = true;
                result.Id = entity.Id;
                result.TenantId = entity.TenantId;
                result.TenantName = tenant.Name;
                result.Entry = entity.Entry;
                result.IsPlatformDomain = entity.IsPlatformDomain;
                result.RedirectToHost = entity.RedirectToHost;
                return result;
            }
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, ends here and becomes a parse-error miss
            // instead of propagating.
            Logger.LogWarning(ex, "解析域名 {Host} 失败，按未命中处理。", normalizedHost);
            result.Found = false;
            result.Reason = "parse-error";
            return result;
        }
    }
}
