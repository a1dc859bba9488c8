/*
 * Tenants with databases of their own for the multi-tenancy tests: created and provisioned over
 * HTTP under names unique to the run, read directly, and removed (record deleted, database dropped).
 */
using Npgsql;

namespace RenraTia.MultiTenancy;

/// <summary>
/// Name and Slug are the values sent when provisioning. Database is the name that removal drops
/// later.
/// </summary>
public record ProvisionedTenant(Guid Id, string Name, string Slug, string Database);

public static class TenantDatabases
{
    public static async Task<ProvisionedTenant> ProvisionAsync(HttpClient admin, bool createDomains = false)
    {
        // Ten hex characters of a new Guid keep the tenant name ("school" + tag), the slug ("s" +
        // tag) and the database name apart between calls and runs.
        var tag = Guid.NewGuid().ToString("N")[..10];
        var database = "renratia_tenant_" + tag;
        var report = await admin.PostJsonAsync("/api/app/tenant-provisioning/create-tenant-with-databases",
            new { tenantName = "school" + tag, databaseName = database, slug = "s" + tag, createDomains });
        // The report's own text is the failure message, so a failed step shows up in the test
        // output.
        Assert.True(report.GetProperty("success").GetBoolean(), report.ToString());
        return new ProvisionedTenant(report.GetProperty("tenantId").GetGuid(), "school" + tag, "s" + tag, database);
    }

    public static async Task<T?> ScalarAsync<T>(RenraTiaTestFixture fixture, string database, string sql)
    {
        // Keeps the fixture's server and credentials and swaps only the database name, so the same
        // helper reaches a tenant database, the host database or "postgres".
        await using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(fixture.ConnectionString) { Database = database }.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        var value = await command.ExecuteScalarAsync();
        // SQL NULL becomes default(T); any other value is cast directly, so T must match the
        // provider's type exactly, for example long for count(*).
        return value is null or DBNull ? default : (T)value;
    }

    public static async Task RemoveAsync(RenraTiaTestFixture fixture, HttpClient admin, params ProvisionedTenant[] tenants)
    {
        foreach (var tenant in tenants)
        {
            await admin.DeleteJsonAsync($"/api/app/tenant-database/delete?tenantId={tenant.Id}");
            // Pooled idle connections to the tenant database are closed first; otherwise they
            // could still hold the database when it is dropped.
            NpgsqlConnection.ClearAllPools();
            // The drop runs from the "postgres" database because a database cannot be dropped over
            // a connection to itself. IF EXISTS lets removal run even when the database was never
            // created.
            await ScalarAsync<object>(fixture, "postgres", $"DROP DATABASE IF EXISTS \"{tenant.Database}\" WITH (FORCE)");
        }
    }
}
