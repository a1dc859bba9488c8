/*
 * Serves host-side reads and edits of each tenant's database record, always under the host context
 * so tenant filters do not hide other tenants' rows. Writes go through TenantDatabaseManager,
 * while tenant names are looked up separately in the tenant repository and joined in by id during
 * mapping, so a record whose tenant is gone still maps with a null tenant name. Deleting a record
 * also strips the tenant's Default connection strings, and connection tests are handed straight to
 * the provisioner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Permissions;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;

namespace RenraTia.MultiTenancy;

/// <summary>
/// 租户数据库资产管理：宿主管理员维护每个租户的独立数据库连接信息（连接串与加密密码只存宿主库）。
/// 通过 <c>TestConnectionAsync</c> 真实连接租户库做探测。
/// </summary>
[Authorize(RenraTiaPermissions.TenantDatabases.Default)]
public class TenantDatabaseAppService : RenraTiaAppService, ITenantDatabaseAppService
{
    private readonly IRepository<TenantDatabase, Guid> _databaseRepository;
    private readonly TenantDatabaseManager _databaseManager;
    private readonly ITenantDatabaseProvisioner _provisioner;
    private readonly ITenantRepository _tenantRepository;
    /// <summary>
    /// Used to switch to the host context (null tenant) for the span of each method's using block.
    /// </summary>
    private readonly ICurrentTenant _currentTenant;

    public TenantDatabaseAppService(
        IRepository<TenantDatabase, Guid> databaseRepository,
        TenantDatabaseManager databaseManager,
        ITenantDatabaseProvisioner provisioner,
        ITenantRepository tenantRepository,
        ICurrentTenant currentTenant)
    {
        _databaseRepository = databaseRepository;
        _databaseManager = databaseManager;
        _provisioner = provisioner;
        _tenantRepository = tenantRepository;
        _currentTenant = currentTenant;
    }

    public virtual async Task<List<TenantDatabaseDto>> GetListAsync(CancellationToken cancellationToken = default)
    {
        // Switching to the host for the whole block lets both the manager's query and the tenant
        // list see every tenant; the previous context comes back when the block exits.
        using (_currentTenant.Change(null))
        {
            var rows = await _databaseManager.GetListAsync();
            var tenants = await _tenantRepository.GetListAsync(cancellationToken: cancellationToken);
            // Builds an id-to-name map from all tenants, so each record's name is a dictionary
            // lookup rather than a query per row.
            var names = tenants.ToDictionary(x => x.Id, x => x.Name);
            // Sorts by database name before mapping; a record whose tenant is not in the map gets
            // a null TenantName.
            return rows.OrderBy(x => x.DatabaseName).Select(x => MapToDto(x, names)).ToList();
        }
    }

    public virtual async Task<TenantDatabaseDto> GetByTenantIdAsync(Guid tenantId, CancellationToken cancellationToken = default)
    {
        using (_currentTenant.Change(null))
        {
            // The record is read first; the tenant lookup after it only supplies the display name.
            var entity = await _databaseManager.GetByTenantIdAsync(tenantId);
            var tenant = await _tenantRepository.FindAsync(tenantId, cancellationToken: cancellationToken);
            // A missing tenant yields an empty map, so MapToDto leaves TenantName null instead of
            // failing.
            var names = tenant == null ? new Dictionary<Guid, string>() : new Dictionary<Guid, string> { [tenant.Id] = tenant.Name };
            return MapToDto(entity, names);
        }
    }

    [Authorize(RenraTiaPermissions.TenantDatabases.Manage)]
    public virtual async Task<TenantDatabaseDto> CreateAsync(
        CreateUpdateTenantDatabaseDto input,
        CancellationToken cancellationToken = default)
    {
        using (_currentTenant.Change(null))
        {
            // The manager receives the plain password from the input, but the DTO returned below
            // only reports whether an encrypted password is stored.
            var entity = await _databaseManager.CreateAsync(
                input.TenantId, input.DatabaseName, input.Server, input.Port,
                input.UserName, input.Password, input.ServerGroup);

            var tenant = await _tenantRepository.FindAsync(input.TenantId, cancellationToken: cancellationToken);
            var names = tenant == null ? new Dictionary<Guid, string>() : new Dictionary<Guid, string> { [tenant.Id] = tenant.Name };
            return MapToDto(entity, names);
        }
    }

    [Authorize(RenraTiaPermissions.TenantDatabases.Manage)]
    public virtual async Task<TenantDatabaseDto> UpdateAsync(
        Guid tenantId,
        CreateUpdateTenantDatabaseDto input,
        CancellationToken cancellationToken = default)
    {
        using (_currentTenant.Change(null))
        {
            // The record is addressed by the tenantId argument, not by input.TenantId.
            var entity = await _databaseManager.UpdateAsync(
                tenantId, input.DatabaseName, input.Server, input.Port,
                input.UserName, input.Password, input.ServerGroup);

            var tenant = await _tenantRepository.FindAsync(tenantId, cancellationToken: cancellationToken);
            var names = tenant == null ? new Dictionary<Guid, string>() : new Dictionary<Guid, string> { [tenant.Id] = tenant.Name };
            return MapToDto(entity, names);
        }
    }

    [Authorize(RenraTiaPermissions.TenantDatabases.Manage)]
    public virtual async Task DeleteAsync(Guid tenantId, CancellationToken cancellationToken = default)
    {
        using (_currentTenant.Change(null))
        {
            // The database record is removed through the manager before the tenant's connection
            // strings are touched.
            await _databaseManager.DeleteAsync(tenantId);

            // 同步清理租户连接串里的 Default 项，避免残留指向已不存在库的连接串。
            var tenant = await _tenantRepository.FindAsync(tenantId, cancellationToken: cancellationToken);
            if (tenant?.ConnectionStrings != null)
            {
                // Matches are collected into a list first, because removing items from the
                // collection while enumerating it would throw; the name match ignores case, so
                // "default" is removed too.
                var defaults = tenant.ConnectionStrings
                    .Where(x => string.Equals(x.Name, "Default", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Saves only when something was removed; with no Default entry the tenant is left
                // untouched and no update is issued.
                if (defaults.Count > 0)
                {
                    foreach (var item in defaults)
                    {
                        tenant.ConnectionStrings.Remove(item);
                    }

                    await _tenantRepository.UpdateAsync(tenant, autoSave: true, cancellationToken: cancellationToken);
                }
            }
        }
    }

    public virtual async Task<TenantDatabaseTestResultDto> TestConnectionAsync(
        Guid tenantId,
        CancellationToken cancellationToken = default)
    {
        // Runs without switching tenant context; the provisioner gets the tenant id, and its
        // result fields are copied one to one into the DTO.
        var result = await _provisioner.TestConnectionAsync(tenantId, cancellationToken);
        return new TenantDatabaseTestResultDto
        {
            Success = result.Success,
            Error = result.Error,
            ElapsedMilliseconds = result.ElapsedMilliseconds,
            ServerVersion = result.ServerVersion,
            DatabaseExists = result.DatabaseExists,
            LastAppliedMigration = result.LastAppliedMigration
        };
    }

    /// <summary>
    /// The encrypted password is reduced to HasPassword, true only when the stored value is not
    /// null, empty or whitespace; TenantName is null when the tenant id is absent from names.
    /// </summary>
    private static TenantDatabaseDto MapToDto(TenantDatabase entity, Dictionary<Guid, string> names) => new()
    {
        Id = entity.Id,
        TenantId = entity.TenantId,
        TenantName = names.TryGetValue(entity.TenantId, out var name) ? name : null,
        Server = entity.Server,
        Port = entity.Port,
        DatabaseName = entity.DatabaseName,
        UserName = entity.UserName,
        HasPassword = !string.IsNullOrWhiteSpace(entity.EncryptedPassword),
        ServerGroup = entity.ServerGroup,
        Status = entity.Status,
        LastMigratedAt = entity.LastMigratedAt,
        LastError = entity.LastError,
        LastContentVersion = entity.LastContentVersion,
        LastHealthCheckAt = entity.LastHealthCheckAt,
        IsHealthy = entity.IsHealthy,
        LastHealthMessage = entity.LastHealthMessage,
    };
}
