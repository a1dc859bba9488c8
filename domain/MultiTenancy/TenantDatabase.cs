/*
 * A tenant's own database (host side): where it lives, its provisioning status, the last content
 * version pushed into it and its last health probe; and the provisioner that creates, builds,
 * seeds and probes it.
 */
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.MultiTenancy;

public enum TenantDatabaseStatus
{
    Pending = 0,
    Ready = 1,
    Failed = 2,
    Retired = 3
}

public class TenantDatabase : CreationAuditedAggregateRoot<Guid>
{
    public virtual Guid TenantId { get; protected set; }
    public virtual TenantDatabaseStatus Status { get; protected set; }
    public virtual string Server { get; protected set; } = null!;
    public virtual int? Port { get; protected set; }
    public virtual string DatabaseName { get; protected set; } = null!;
    public virtual string UserName { get; protected set; } = null!;
    public virtual string? EncryptedPassword { get; protected set; }
    public virtual string? ServerGroup { get; protected set; }
    public virtual DateTime? LastMigratedAt { get; protected set; }
    public virtual string? LastError { get; protected set; }
    public virtual string? LastContentVersion { get; protected set; }
    public virtual DateTime? LastHealthCheckAt { get; protected set; }
    public virtual bool? IsHealthy { get; protected set; }
    public virtual string? LastHealthMessage { get; protected set; }

    protected TenantDatabase()
    {
    }

    public TenantDatabase(Guid id, Guid tenantId) : base(id)
    {
        TenantId = tenantId;
        Status = TenantDatabaseStatus.Pending;
    }

    public void SetLocation(string databaseName, string server, int? port, string userName, string? serverGroup)
    {
        DatabaseName = Volo.Abp.Check.NotNullOrWhiteSpace(databaseName, nameof(databaseName)).Trim();
        Server = server;
        Port = port;
        UserName = userName;
        ServerGroup = serverGroup;
    }

    public void SetEncryptedPassword(string? encryptedPassword) => EncryptedPassword = encryptedPassword;

    public void MarkMigrated(DateTime now) => LastMigratedAt = now;

    public void MarkReady()
    {
        Status = TenantDatabaseStatus.Ready;
        LastError = null;
    }

    public void MarkFailed(string error)
    {
        Status = TenantDatabaseStatus.Failed;
        LastError = error;
    }

    public void SetContentVersion(string version) => LastContentVersion = version;

    public void MarkHealthCheck(bool healthy, string? message, DateTime checkedAt)
    {
        IsHealthy = healthy;
        LastHealthMessage = message;
        LastHealthCheckAt = checkedAt;
    }
}

public class TenantDatabaseConnectionTestResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public long ElapsedMilliseconds { get; set; }
    public string? ServerVersion { get; set; }
    public bool DatabaseExists { get; set; }
    public string? LastAppliedMigration { get; set; }
}

public class TenantDatabaseMigrationResult
{
    public bool Success { get; set; }
    public string? FromMigration { get; set; }
    public string? ToMigration { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>Works on the server and database named by a tenant's TenantDatabase record.</summary>
public interface ITenantDatabaseProvisioner
{
    Task<TenantDatabaseConnectionTestResult> TestConnectionAsync(Guid tenantId, CancellationToken cancellationToken = default);

    /// <summary>True when the database was created, false when it already existed.</summary>
    Task<bool> EnsureDatabaseAsync(Guid tenantId, CancellationToken cancellationToken = default);

    /// <summary>Builds the schema in the tenant's database, as the host's own is built.</summary>
    Task<TenantDatabaseMigrationResult> MigrateAsync(Guid tenantId, CancellationToken cancellationToken = default);

    /// <summary>Seeds the tenant's admin user, role and permissions, as the host's are seeded.</summary>
    Task SeedAsync(Guid tenantId, CancellationToken cancellationToken = default);
}
