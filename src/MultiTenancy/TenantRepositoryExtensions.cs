/*
 * The scopes a job walks when it reads every school's own data: the host first, then each tenant,
 * so that under CurrentTenant.Change each read goes to that scope's database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.TenantManagement;

namespace RenraTia.MultiTenancy;

public static class TenantRepositoryExtensions
{
    /// <summary>The host (null), then every tenant's id.</summary>
    public static async Task<List<Guid?>> GetHostAndTenantIdsAsync(
        this ITenantRepository tenantRepository,
        CancellationToken cancellationToken = default)
    {
        var tenants = await tenantRepository.GetListAsync(cancellationToken: cancellationToken);
        return tenants.Select(t => (Guid?)t.Id).Prepend(null).ToList();
    }
}
