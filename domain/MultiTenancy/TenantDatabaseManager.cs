/*
 * Keeps the tenants' database records (one per tenant; the password protected at rest, server and
 * user defaulting to the host's), builds a record's connection string and records the outcome of
 * provisioning.
 */
using System.Data.Common;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace RenraTia.MultiTenancy;

/// <summary>
/// Manages each tenant's single TenantDatabase record, looked up by tenant id rather than by record
/// id. Every write saves at once (autoSave), so the row is stored before the method returns.
/// </summary>
public class TenantDatabaseManager : DomainService
{
    private readonly IRepository<TenantDatabase, Guid> _repository;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Passwords are protected and unprotected under this one purpose string. Text protected under
    /// one purpose cannot be unprotected under another, so changing the string leaves stored
    /// passwords unreadable.
    /// </summary>
    private readonly IDataProtector _protector;

    public TenantDatabaseManager(IRepository<TenantDatabase, Guid> repository, IConfiguration configuration,
        IDataProtectionProvider dataProtectionProvider)
    {
        _repository = repository;
        _configuration = configuration;
        _protector = dataProtectionProvider.CreateProtector("RenraTia.TenantDatabase.Password");
    }

    /// <summary>
    /// The host's default connection string is read and parsed again on every access rather than
    /// cached.
    /// </summary>
    private PostgresConnectionStringParts HostParts
        => PostgresConnectionStringParts.Parse(_configuration.GetConnectionString(ConnectionStrings.DefaultConnectionStringName)!);

    public Task<List<TenantDatabase>> GetListAsync() => _repository.GetListAsync();

    /// <summary>
    /// Returns null when the tenant has no database record.
    /// </summary>
    public Task<TenantDatabase?> FindByTenantIdAsync(Guid tenantId) => _repository.FindAsync(x => x.TenantId == tenantId);

    /// <summary>
    /// The update, delete and mark methods all go through this lookup. The not-found error carries
    /// the tenant id, not the record id.
    /// </summary>
    public async Task<TenantDatabase> GetByTenantIdAsync(Guid tenantId)
        => await FindByTenantIdAsync(tenantId) ?? throw new EntityNotFoundException(typeof(TenantDatabase), tenantId);

    public async Task<TenantDatabase> CreateAsync(Guid tenantId, string databaseName, string? server, int? port, string? userName,
        string? password, string? serverGroup)
    {
        // Enforces one record per tenant: a second create for the same tenant fails with a
        // business error that carries the tenant id.
        if (await FindByTenantIdAsync(tenantId) != null)
        {
            throw new BusinessException("RenraTia:040002").WithData("tenantId", tenantId);
        }

        var database = new TenantDatabase(GuidGenerator.Create(), tenantId);
        // Blank server and user are filled from the host connection string before the insert.
        SetLocation(database, databaseName, server, port, userName, password, serverGroup);
        return await _repository.InsertAsync(database, autoSave: true);
    }

    /// <summary>A null password keeps the stored one.</summary>
    public async Task<TenantDatabase> UpdateAsync(Guid tenantId, string databaseName, string? server, int? port, string? userName,
        string? password, string? serverGroup)
    {
        var database = await GetByTenantIdAsync(tenantId);
        // Uses the same defaulting as create. The password follows SetLocation's rule: null keeps
        // the stored one, "" clears it.
        SetLocation(database, databaseName, server, port, userName, password, serverGroup);
        return await _repository.UpdateAsync(database, autoSave: true);
    }

    public async Task DeleteAsync(Guid tenantId)
        => await _repository.DeleteAsync(await GetByTenantIdAsync(tenantId), autoSave: true);

    public string BuildConnectionString(TenantDatabase database)
    {
        var host = HostParts;
        // Port falls back from the record, to the host string, to 5432. For example, a null record
        // port with host "Port=6432" gives 6432, and both missing gives 5432. When the record
        // stores no password, the host's password is used.
        return new DbConnectionStringBuilder
        {
            ["Host"] = database.Server,
            ["Port"] = database.Port ?? host.Port ?? 5432,
            ["Database"] = database.DatabaseName,
            ["Username"] = database.UserName,
            ["Password"] = database.EncryptedPassword == null ? host.Password : _protector.Unprotect(database.EncryptedPassword)
        }.ConnectionString;
    }

    public async Task MarkReadyAsync(Guid tenantId)
    {
        var database = await GetByTenantIdAsync(tenantId);
        database.MarkReady();
        await _repository.UpdateAsync(database, autoSave: true);
    }

    public async Task MarkFailedAsync(Guid tenantId, string stepName, string? message)
    {
        var database = await GetByTenantIdAsync(tenantId);
        // Step and message are joined by a full-width colon, so a null message leaves the text
        // ending in the colon, e.g. "CreateDatabase：".
        database.MarkFailed($"{stepName}：{message}");
        await _repository.UpdateAsync(database, autoSave: true);
    }

    private void SetLocation(TenantDatabase database, string databaseName, string? server, int? port, string? userName,
        string? password, string? serverGroup)
    {
        var host = HostParts;
        // A blank or whitespace server or user takes the host's value; otherwise the value is
        // trimmed. Port, database name and server group are passed as given.
        database.SetLocation(databaseName, string.IsNullOrWhiteSpace(server) ? host.Host! : server.Trim(), port,
            string.IsNullOrWhiteSpace(userName) ? host.UserName! : userName.Trim(), serverGroup);
        // Null means keep the stored password. "" clears it, so BuildConnectionString then uses
        // the host's password. Any other value is stored protected and untrimmed.
        if (password != null)
        {
            database.SetEncryptedPassword(password.Length == 0 ? null : _protector.Protect(password));
        }
    }
}

/// <summary>The parts of a PostgreSQL connection string (either spelling of each key).</summary>
public record PostgresConnectionStringParts(string? Host, int? Port, string? Database, string? UserName, string? Password)
{
    /// <summary>
    /// Parse tries each key in order and takes the first value present, so "Host" wins over
    /// "Server". A missing or non-integer port becomes null: "Server=db;Port=abc" gives Host "db"
    /// and Port null.
    /// </summary>
    public static PostgresConnectionStringParts Parse(string connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        string? Get(params string[] keys) => keys.Select(k => builder.TryGetValue(k, out var v) ? v?.ToString() : null).FirstOrDefault(v => v != null);
        return new PostgresConnectionStringParts(Get("Host", "Server"), int.TryParse(Get("Port"), out var port) ? port : null,
            Get("Database"), Get("Username", "User ID", "User Name", "UserName"), Get("Password"));
    }
}
