/*
 * Content publishing over HTTP: the catalogue published to two tenants' own databases, one tenant
 * failing and retried, the batch history; bad scopes, a running batch that blocks and a stale one
 * that is closed.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.MultiTenancy;

/// <summary>
/// Checks publishing of the host's catalogue into tenant databases over HTTP. The first test
/// provisions two tenant databases through TenantDatabases, publishes a subject's textbook, reads
/// the rows back from each tenant database with raw SQL, breaks one tenant's connection to get a
/// partial batch, retries that tenant and checks the batch history and the tenant's content
/// version. The second test refuses a malformed scope and inserts ContentPublishRecord rows
/// directly to show that a stale running batch is closed by the next publish while a fresh one
/// blocks it. ResultOf reads a tenant's latest result from a batch.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class ContentPublishTests(RenraTiaTestFixture fixture)
{
    private static System.Text.Json.JsonElement ResultOf(System.Text.Json.JsonElement batch, Guid tenantId)
        => batch.GetProperty("results").EnumerateArray().Last(r => r.GetProperty("tenantId").GetGuid() == tenantId);

    [Fact]
    public async Task The_catalogue_is_published_to_two_tenants_and_a_failed_tenant_is_retried()
    {
        var admin = await fixture.LoginAsync();
        var first = await TenantDatabases.ProvisionAsync(admin);
        var second = await TenantDatabases.ProvisionAsync(admin);
        // The finally block removes both provisioned tenants even when an assertion fails.
        try
        {
            var tag = Guid.NewGuid().ToString("N")[..8];
            var publisher = (await admin.PostJsonAsync("/api/app/publishing-houses/create", new { name = "出版社" + tag, sort = 1 })).GetProperty("id").GetInt32();
            var subject = (await admin.PostJsonAsync("/api/app/subjects/create", new { title = "语文" + tag })).GetProperty("id").GetInt32();
            var textbook = (await admin.PostJsonAsync("/api/app/textbooks/create", new
            {
                subjectId = subject, publishingHouseId = publisher, name = "教材" + tag, shortName = "语文", sort = 1, published = true, stageId = 1, standardYear = 2022
            })).GetProperty("id").GetInt32();

            // The scope value with spaces and a trailing comma still resolves to the one subject,
            // whose single textbook is the only affected id.
            var batch = await admin.PostJsonAsync("/api/app/content-publish/publish", new { scopeType = (int)ContentPublishScopeType.Subjects, scopeValue = $" {subject} ," });
            Assert.Equal((int)ContentPublishStatus.Succeeded, batch.GetProperty("status").GetInt32());
            Assert.Equal([textbook], batch.GetProperty("affectedTextbookIds").EnumerateArray().Select(x => x.GetInt32()));
            foreach (var tenant in new[] { first, second })
            {
                Assert.Equal((int)TenantPublishResultStatus.Succeeded, ResultOf(batch, tenant.Id).GetProperty("status").GetInt32());
                // Reads the textbook row straight from each tenant's database; the quoted
                // identifiers keep their mixed case in the SQL.
                Assert.Equal("教材" + tag, await TenantDatabases.ScalarAsync<string>(fixture, tenant.Database, $"SELECT \"Name\" FROM \"AppTextbooks\" WHERE \"Id\" = {textbook}"));
            }

            // Pointing the second tenant at port 1 makes its connection fail, so the batch is only
            // partially successful and the failure is reported at the Connection step.
            await admin.PutJsonAsync($"/api/app/tenant-database/update?tenantId={second.Id}", new { tenantId = second.Id, databaseName = second.Database, port = 1 });
            var failed = await admin.PostJsonAsync("/api/app/content-publish/publish", new { scopeType = (int)ContentPublishScopeType.Textbooks, scopeValue = $"{textbook}" });
            Assert.Equal((int)ContentPublishStatus.PartiallySucceeded, failed.GetProperty("status").GetInt32());
            Assert.Equal("Connection", ResultOf(failed, second.Id).GetProperty("errorStep").GetString());

            // Updating again without a port restores a connection that works, which the retry for
            // that batch and tenant needs.
            await admin.PutJsonAsync($"/api/app/tenant-database/update?tenantId={second.Id}", new { tenantId = second.Id, databaseName = second.Database });
            var batchId = failed.GetProperty("id").GetGuid();
            var retried = await admin.PostJsonAsync($"/api/app/content-publish/retry?recordId={batchId}&tenantId={second.Id}");
            Assert.Equal((int)TenantPublishResultStatus.Succeeded, retried.GetProperty("status").GetInt32());

            // Looked up by batch number, the batch is now Succeeded after the retry, and the
            // retry's content version is what the tenant database records as its last one.
            var history = await admin.GetJsonAsync($"/api/app/content-publish/get-list?filterText={failed.GetProperty("batchNo").GetString()}");
            var record = Assert.Single(history.GetProperty("items").EnumerateArray());
            Assert.Equal((int)ContentPublishStatus.Succeeded, record.GetProperty("status").GetInt32());
            Assert.Equal(2, record.GetProperty("results").EnumerateArray().Count(r => r.GetProperty("tenantId").GetGuid() == second.Id));
            var database = await admin.GetJsonAsync($"/api/app/tenant-database/get-by-tenant-id?tenantId={second.Id}");
            Assert.Equal(retried.GetProperty("contentVersion").GetString(), database.GetProperty("lastContentVersion").GetString());
        }
        finally
        {
            await TenantDatabases.RemoveAsync(fixture, admin, first, second);
        }
    }

    [Fact]
    public async Task Bad_scopes_are_refused_a_running_batch_blocks_and_a_stale_one_is_closed()
    {
        var admin = await fixture.LoginAsync();
        // A textbook scope whose ids are not all numeric is refused with this code.
        var bad = await admin.PostJsonAsync("/api/app/content-publish/publish", new { scopeType = (int)ContentPublishScopeType.Textbooks, scopeValue = "1,x" }, HttpStatusCode.Forbidden);
        Assert.Equal("RenraTia:040034", bad.GetProperty("error").GetProperty("code").GetString());

        // Inserts a running record with the given start time directly through the repository,
        // bypassing the publish endpoint.
        async Task<Guid> InsertRunningAsync(DateTime startedAt) => await fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IRepository<ContentPublishRecord, Guid>>().InsertAsync(
                new ContentPublishRecord(Guid.NewGuid(), "T" + Guid.NewGuid().ToString("N")[..8], startedAt, ContentPublishScopeType.All, null, 0, [], []))).Id);
        // Started one minute past StaleAfterMinutes, so the next publish closes it as Incomplete
        // instead of being blocked; the large page keeps it in view among other Incomplete
        // records.
        var stale = await InsertRunningAsync(DateTime.Now.AddMinutes(-ContentPublishRecord.StaleAfterMinutes - 1));
        await admin.PostJsonAsync("/api/app/content-publish/publish", new { scopeType = (int)ContentPublishScopeType.All });
        var closed = await admin.GetJsonAsync($"/api/app/content-publish/get-list?status={(int)ContentPublishStatus.Incomplete}&maxResultCount=100");
        Assert.Contains(closed.GetProperty("items").EnumerateArray(), r => r.GetProperty("id").GetGuid() == stale);

        // A record started now is still live, so a new publish is refused with the blocking code.
        var running = await InsertRunningAsync(DateTime.Now);
        try
        {
            var blocked = await admin.PostJsonAsync("/api/app/content-publish/publish", new { scopeType = (int)ContentPublishScopeType.All }, HttpStatusCode.Forbidden);
            Assert.Equal("RenraTia:040032", blocked.GetProperty("error").GetProperty("code").GetString());
        }
        finally
        {
            // Deleting the running record keeps it from blocking publishes in later tests that
            // share the database.
            await fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<ContentPublishRecord, Guid>>().DeleteAsync(running));
        }
    }
}
