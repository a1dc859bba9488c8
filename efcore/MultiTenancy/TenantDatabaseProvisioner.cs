/*
 * Provisions a tenant's own database on the PostgreSQL server its record names: creates the
 * database (through the server's "postgres" database), builds the schema and seeds the admin as the
 * host's are built and seeded, and probes the server and the database.
 */
using System.Diagnostics;
using Npgsql;
using RenraTia.Data;
using RenraTia.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;

namespace RenraTia.MultiTenancy;

/// <summary>
/// Each public step is a separate call that looks up the tenant's TenantDatabase record and builds
/// its connection string afresh.
/// </summary>
public class TenantDatabaseProvisioner : ITenantDatabaseProvisioner, ITransientDependency
{
    /// <summary>
    /// Every PostgreSQL server has this database, so the code uses it to check for and create the
    /// tenant's database, which may not exist yet.
    /// </summary>
    private const string MaintenanceDatabase = "postgres";

    private readonly TenantDatabaseManager _databaseManager;
    private readonly IRepository<TenantDatabase, Guid> _databaseRepository;
    private readonly RenraTiaSchemaCreator _schemaCreator;
    private readonly RenraTiaIdentityDataSeeder _seeder;
    private readonly IClock _clock;

    public TenantDatabaseProvisioner(TenantDatabaseManager databaseManager, IRepository<TenantDatabase, Guid> databaseRepository,
        RenraTiaSchemaCreator schemaCreator, RenraTiaIdentityDataSeeder seeder, IClock clock)
    {
        _databaseManager = databaseManager;
        _databaseRepository = databaseRepository;
        _schemaCreator = schemaCreator;
        _seeder = seeder;
        _clock = clock;
    }

    /// <summary>
    /// The record lookup runs before the try, so a failure there throws instead of landing in
    /// Error. Success is set only when the tenant's database exists and a connection to it opens;
    /// ElapsedMilliseconds is filled in whether or not the probe succeeded.
    /// </summary>
    public async Task<TenantDatabaseConnectionTestResult> TestConnectionAsync(Guid tenantId, CancellationToken cancellationToken = default)
    {
        var builder = new NpgsqlConnectionStringBuilder(await GetConnectionStringAsync(tenantId));
        var result = new TenantDatabaseConnectionTestResult();
        var stopwatch = Stopwatch.StartNew();
        try
        {
            await using (var server = await OpenMaintenanceConnectionAsync(builder, cancellationToken))
            {
                result.ServerVersion = server.ServerVersion;
                // Database! assumes that the built connection string names a database.
                result.DatabaseExists = await DatabaseExistsAsync(server, builder.Database!, cancellationToken);
            }
            if (result.DatabaseExists)
            {
                await using var database = new NpgsqlConnection(builder.ConnectionString);
                await database.OpenAsync(cancellationToken);
                result.Success = true;
            }
            else
            {
                result.Error = $"数据库 {builder.Database} 不存在";
            }
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        result.ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
        return result;
    }

    /// <summary>
    /// Returns false when the database already exists and true when this call created it. The check
    /// and the CREATE run on the same maintenance connection.
    /// </summary>
    public async Task<bool> EnsureDatabaseAsync(Guid tenantId, CancellationToken cancellationToken = default)
    {
        var builder = new NpgsqlConnectionStringBuilder(await GetConnectionStringAsync(tenantId));
        await using var server = await OpenMaintenanceConnectionAsync(builder, cancellationToken);
        if (await DatabaseExistsAsync(server, builder.Database!, cancellationToken))
        {
            return false;
        }
        // A database name cannot be a parameter: it is written as a quoted identifier.
        await using var create = new NpgsqlCommand($"CREATE DATABASE \"{builder.Database!.Replace("\"", "\"\"")}\"", server);
        // Quotes inside the name are doubled, so a name a"b becomes the identifier "a""b".
        await create.ExecuteNonQueryAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// EF Core's EnsureCreatedAsync leaves a database that already has tables as it is. On a built
    /// database, this call changes no table but still marks the record migrated with the current
    /// time. ToMigration reports which case applied: tables created or tables already present.
    /// </summary>
    public async Task<TenantDatabaseMigrationResult> MigrateAsync(Guid tenantId, CancellationToken cancellationToken = default)
    {
        var database = await _databaseManager.GetByTenantIdAsync(tenantId);
        var created = await _schemaCreator.EnsureCreatedAsync(_databaseManager.BuildConnectionString(database));
        database.MarkMigrated(_clock.Now);
        await _databaseRepository.UpdateAsync(database, autoSave: true, cancellationToken);
        return new TenantDatabaseMigrationResult { Success = true, ToMigration = created ? "已建表" : "表已存在" };
    }

    /// <summary>
    /// Hands the tenant id to the identity seeder, which seeds the admin.
    /// </summary>
    public Task SeedAsync(Guid tenantId, CancellationToken cancellationToken = default) => _seeder.SeedAsync(tenantId);

    private async Task<string> GetConnectionStringAsync(Guid tenantId)
        => _databaseManager.BuildConnectionString(await _databaseManager.GetByTenantIdAsync(tenantId));

    /// <summary>
    /// Copies the tenant's settings (host, port, credentials) and swaps only the database, leaving
    /// the caller's builder unchanged. The connection is returned open, and the caller disposes it.
    /// </summary>
    private static async Task<NpgsqlConnection> OpenMaintenanceConnectionAsync(NpgsqlConnectionStringBuilder builder, CancellationToken cancellationToken)
    {
        var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(builder.ConnectionString) { Database = MaintenanceDatabase }.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    private static async Task<bool> DatabaseExistsAsync(NpgsqlConnection server, string databaseName, CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", server);
        command.Parameters.AddWithValue("name", databaseName);
        // ExecuteScalarAsync yields null when no row matches, so any returned row means the
        // database exists. datname is compared exactly, so the case must match.
        return await command.ExecuteScalarAsync(cancellationToken) != null;
    }
}
