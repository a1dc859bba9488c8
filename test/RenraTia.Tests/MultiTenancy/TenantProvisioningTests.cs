/*
 * Provisioning over HTTP: a tenant created with a database of its own, its admin signed in by the
 * __tenant header and through its entry domain and its data kept there, its code in the tenants
 * export; a failing step reported; the database records and the health job.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using RenraTia.Platform;
using RenraTia.Platform.Exporting;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.TenantManagement;

namespace RenraTia.MultiTenancy;

[Collection(RenraTiaCollection.Name)]
public class TenantProvisioningTests(RenraTiaTestFixture fixture)
{
    /// <summary>
    /// Inserts only the tenant row, committed at once, without a database or provisioning. The
    /// tests below attach database records to it by hand.
    /// </summary>
    private Task<Guid> CreateTenantRowAsync(string name) => fixture.WithUnitOfWorkAsync(async sp =>
        (await sp.GetRequiredService<ITenantRepository>().InsertAsync(await sp.GetRequiredService<ITenantManager>().CreateAsync(name), autoSave: true)).Id);

    [Fact]
    public async Task A_tenant_with_its_own_database_is_provisioned_and_its_admin_works_there_by_header_and_by_domain()
    {
        var admin = await fixture.LoginAsync();
        var tenant = await TenantDatabases.ProvisionAsync(admin, createDomains: true);
        try
        {
            // Provisioning an already provisioned tenant again still succeeds. The report holds
            // eight steps, and steps[1], the step that fails in the unreachable-server test, is
            // marked skipped here.
            var again = await admin.PostJsonAsync($"/api/app/tenant-provisioning/provision?tenantId={tenant.Id}");
            Assert.True(again.GetProperty("success").GetBoolean());
            var steps = again.GetProperty("steps").EnumerateArray().ToList();
            Assert.Equal(8, steps.Count);
            Assert.True(steps[1].GetProperty("skipped").GetBoolean());
            // The admin entry link, listed under "后台", points at admin.{slug}.renratia.local, the
            // host the domain login below uses.
            Assert.Equal($"admin.{tenant.Slug}.renratia.local",
                again.GetProperty("entryLinks").EnumerateArray().Single(l => l.GetProperty("entryName").GetString() == "后台").GetProperty("host").GetString());
            var record = await admin.GetJsonAsync($"/api/app/tenant-database/get-by-tenant-id?tenantId={tenant.Id}");
            Assert.Equal((int)TenantDatabaseStatus.Ready, record.GetProperty("status").GetInt32());

            // This is a session of the tenant's own admin. The user it creates is expected in the
            // tenant database only.
            var tenantAdmin = await fixture.LoginAsync(tenant: tenant.Name);
            await tenantAdmin.PostJsonAsync("/api/identity/users",
                new { userName = "teacher", email = "teacher@test.local", password = RenraTiaTestFixture.AdminPassword, roleNames = new[] { "admin" } });
            // The same count runs against both databases: 1 row in the tenant database and 0 in
            // the host database show where the user was stored.
            const string countTeachers = "SELECT count(*) FROM \"AbpUsers\" WHERE \"UserName\" = 'teacher'";
            Assert.Equal(1L, await TenantDatabases.ScalarAsync<long>(fixture, tenant.Database, countTeachers));
            Assert.Equal(0L, await TenantDatabases.ScalarAsync<long>(fixture, fixture.DatabaseName, countTeachers));

            // No tenant is named for this client, so the tenant can only come from the host in its
            // base address. HandleCookies keeps the login cookie for the role request that
            // follows.
            var byDomain = fixture.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri($"http://admin.{tenant.Slug}.renratia.local"), HandleCookies = true });
            var login = await byDomain.PostAsJsonAsync("/api/account/login", new { userNameOrEmailAddress = "teacher", password = RenraTiaTestFixture.AdminPassword });
            Assert.Equal(1, (await login.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>()).GetProperty("result").GetInt32());
            await byDomain.PostJsonAsync("/api/identity/roles", new { name = "教务" });
            // The role created after that login is found in the tenant database, so the cookie
            // session stays bound to the tenant picked by host.
            Assert.Equal(1L, await TenantDatabases.ScalarAsync<long>(fixture, tenant.Database, "SELECT count(*) FROM \"AbpRoles\" WHERE \"Name\" = '教务'"));

            var code = await fixture.WithUnitOfWorkAsync(async sp => (await sp.GetRequiredService<ITenantRepository>().GetAsync(tenant.Id)).GetProperty<string>("Code"));
            // The pattern relies on the "LN" and "49" code settings that the code settings test
            // restores.
            Assert.Matches(@"^LN49\d{4}$", code);
            var export = await admin.PostJsonAsync("/api/app/export/create", new { providerKey = "tenants", format = (int)ExportFileFormat.Csv, filterText = tenant.Name });
            // The export is only queued by the create call. Running the worker directly produces
            // the file before the download, whose CSV row starts with the code and then the name.
            await fixture.Services.GetRequiredService<ExportJobWorker>().DoWorkInScopeAsync();
            Assert.Contains($"{code},{tenant.Name},", await admin.GetStringAsync($"/api/app/export/{export.GetProperty("id")}/get-download"));
        }
        finally
        {
            await TenantDatabases.RemoveAsync(fixture, admin, tenant);
        }
        // GetAsync still finds the tenant after removal, and its default connection string is
        // expected to be gone.
        var connectionString = await fixture.WithUnitOfWorkAsync(async sp => (await sp.GetRequiredService<ITenantRepository>().GetAsync(tenant.Id)).FindDefaultConnectionString());
        Assert.Null(connectionString);
    }

    [Fact]
    public async Task A_blank_slug_names_the_database_after_the_tenant()
    {
        var admin = await fixture.LoginAsync();
        var name = "blank" + Guid.NewGuid().ToString("N")[..10];
        // A slug of one space counts as blank. With no database name given, the database is
        // expected to be "RenraTia_" + tenant name.
        var report = await admin.PostJsonAsync("/api/app/tenant-provisioning/create-tenant-with-databases", new { tenantName = name, slug = " " });
        // The tenant is built before success is asserted, so the finally block still cleans up
        // whatever provisioning created.
        var tenant = new ProvisionedTenant(report.GetProperty("tenantId").GetGuid(), name, "", "RenraTia_" + name);
        try
        {
            Assert.True(report.GetProperty("success").GetBoolean(), report.ToString());
            var record = await admin.GetJsonAsync($"/api/app/tenant-database/get-by-tenant-id?tenantId={tenant.Id}");
            Assert.Equal(tenant.Database, record.GetProperty("databaseName").GetString());
        }
        finally
        {
            await TenantDatabases.RemoveAsync(fixture, admin, tenant);
        }
    }

    [Fact]
    public async Task A_failing_step_is_reported_and_the_database_marked_failed_and_an_unknown_tenant_stops_at_the_check()
    {
        var admin = await fixture.LoginAsync();
        var tenantId = await CreateTenantRowAsync("unreachable" + Guid.NewGuid().ToString("N")[..8]);
        // The record points at port 1 on localhost, where the test expects database creation to
        // fail.
        await admin.PostJsonAsync("/api/app/tenant-database/create", new { tenantId, databaseName = "renratia_unreachable", server = "localhost", port = 1 });

        var report = await admin.PostJsonAsync($"/api/app/tenant-provisioning/provision?tenantId={tenantId}");
        Assert.False(report.GetProperty("success").GetBoolean());
        var steps = report.GetProperty("steps").EnumerateArray().ToList();
        // Step 0 succeeds and step 1 fails without being marked skipped; every later step is
        // skipped. Provisioning therefore stops at the first failure and still reports the
        // remaining steps.
        Assert.True(steps[0].GetProperty("success").GetBoolean());
        Assert.False(steps[1].GetProperty("success").GetBoolean());
        Assert.False(steps[1].GetProperty("skipped").GetBoolean());
        Assert.All(steps.Skip(2), s => Assert.True(s.GetProperty("skipped").GetBoolean()));
        var record = await admin.GetJsonAsync($"/api/app/tenant-database/get-by-tenant-id?tenantId={tenantId}");
        Assert.Equal((int)TenantDatabaseStatus.Failed, record.GetProperty("status").GetInt32());
        // The record turns Failed, and lastError starts with the failing step's label.
        Assert.StartsWith("创建数据库：", record.GetProperty("lastError").GetString());
        // The connection test reports the failure in its body, with non-empty error text, instead
        // of as an HTTP error.
        var probe = await admin.PostJsonAsync($"/api/app/tenant-database/test-connection?tenantId={tenantId}");
        Assert.False(probe.GetProperty("success").GetBoolean());
        Assert.False(string.IsNullOrEmpty(probe.GetProperty("error").GetString()));

        var unknown = await admin.PostJsonAsync($"/api/app/tenant-provisioning/provision?tenantId={Guid.NewGuid()}");
        // For an unknown tenant only one step is reported, so the tenant check comes before
        // everything else.
        Assert.Single(unknown.GetProperty("steps").EnumerateArray());
        Assert.False(unknown.GetProperty("success").GetBoolean());
        // Only the database record is deleted; the inserted tenant row stays.
        await admin.DeleteJsonAsync($"/api/app/tenant-database/delete?tenantId={tenantId}");
    }

    [Fact]
    public async Task Database_records_are_one_per_tenant_keep_their_password_hidden_and_are_deleted()
    {
        var admin = await fixture.LoginAsync();
        var tenantId = await CreateTenantRowAsync("record" + Guid.NewGuid().ToString("N")[..8]);
        var created = await admin.PostJsonAsync("/api/app/tenant-database/create", new { tenantId, databaseName = "renratia_record" });
        // An omitted server is expected to default to "localhost", and with no password
        // hasPassword is false.
        Assert.Equal("localhost", created.GetProperty("server").GetString());
        Assert.False(created.GetProperty("hasPassword").GetBoolean());
        // A second record for the same tenant is refused with 403 and this code, even under
        // another database name.
        var duplicate = await admin.PostJsonAsync("/api/app/tenant-database/create", new { tenantId, databaseName = "x" }, HttpStatusCode.Forbidden);
        Assert.Equal("RenraTia:040002", duplicate.GetProperty("error").GetProperty("code").GetString());

        var updated = await admin.PutJsonAsync($"/api/app/tenant-database/update?tenantId={tenantId}",
            new { tenantId, databaseName = "renratia_record2", password = "secret", serverGroup = "east" });
        Assert.True(updated.GetProperty("hasPassword").GetBoolean());
        // The stored column is read straight from the host database to show the password is not
        // kept as sent. The API reports only hasPassword.
        var stored = await TenantDatabases.ScalarAsync<string>(fixture, fixture.DatabaseName,
            $"SELECT \"EncryptedPassword\" FROM \"AppTenantDatabases\" WHERE \"TenantId\" = '{tenantId}'");
        Assert.NotEqual("secret", stored);
        // The list joins each record with its tenant's name, here the "record" prefix of the
        // inserted tenant.
        Assert.Contains((await admin.GetJsonAsync("/api/app/tenant-database/get-list")).EnumerateArray(),
            r => r.GetProperty("databaseName").GetString() == "renratia_record2" && r.GetProperty("tenantName").GetString()!.StartsWith("record"));

        await admin.DeleteJsonAsync($"/api/app/tenant-database/delete?tenantId={tenantId}");
        await admin.GetJsonAsync($"/api/app/tenant-database/get-by-tenant-id?tenantId={tenantId}", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task The_health_job_probes_each_database_from_run_now_and_from_the_worker()
    {
        var admin = await fixture.LoginAsync();
        var tenantId = await CreateTenantRowAsync("health" + Guid.NewGuid().ToString("N")[..8]);
        // Port 1 makes the health probe of this record fail.
        await admin.PostJsonAsync("/api/app/tenant-database/create", new { tenantId, databaseName = "renratia_health", port = 1 });
        var job = (await admin.PostJsonAsync("/api/app/scheduled-jobs/create",
            new { name = "租户库巡检", jobKey = "tenant-database-health", cronExpression = "0 3 * * *", isEnabled = true })).GetProperty("id").GetGuid();

        // Run-now answers with a summary string starting with "巡检 " and probes at once, so the
        // record is unhealthy right after.
        Assert.StartsWith("巡检 ", (await admin.PostJsonAsync($"/api/app/scheduled-jobs/{job}/run-now")).GetString());
        var record = await admin.GetJsonAsync($"/api/app/tenant-database/get-by-tenant-id?tenantId={tenantId}");
        Assert.False(record.GetProperty("isHealthy").GetBoolean());
        var firstCheck = record.GetProperty("lastHealthCheckAt").GetDateTime();

        // NextRunTime is set a minute in the past so the worker treats the job as due on its next
        // pass.
        await fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IRepository<ScheduledJob, Guid>>().GetAsync(job)).NextRunTime = DateTime.Now.AddMinutes(-1));
        await fixture.Services.GetRequiredService<ScheduledJobWorker>().DoWorkInScopeAsync();
        record = await admin.GetJsonAsync($"/api/app/tenant-database/get-by-tenant-id?tenantId={tenantId}");
        // A later lastHealthCheckAt proves the worker probed again. The status stays Pending
        // because the record was never provisioned.
        Assert.True(record.GetProperty("lastHealthCheckAt").GetDateTime() > firstCheck);
        Assert.Equal((int)TenantDatabaseStatus.Pending, record.GetProperty("status").GetInt32());
        await admin.DeleteJsonAsync($"/api/app/tenant-database/delete?tenantId={tenantId}");
    }
}
