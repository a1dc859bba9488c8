/*
 * Blob containers through the composite provider (the configured Database backend, and the
 * FileSystem backend directly), and the audit row each HTTP call writes.
 */
using Microsoft.Extensions.DependencyInjection;
using RenraTia.Storage;
using Volo.Abp.AuditLogging;
using Volo.Abp.BlobStoring;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Platform;

/// <summary>
/// The same container name is passed as a string to the file-system backend test below.
/// </summary>
[BlobContainerName("test-files")]
public class TestFileContainer;

[Collection(RenraTiaCollection.Name)]
public class StorageAndAuditTests(RenraTiaTestFixture fixture)
{
    [Fact]
    public async Task A_blob_container_saves_reads_and_deletes_through_the_database_backend()
    {
        // A random name keeps this blob apart from any other blob in the shared database.
        var name = Guid.NewGuid().ToString("N") + ".txt";
        await fixture.WithUnitOfWorkAsync(async sp =>
        {
            var container = sp.GetRequiredService<IBlobContainer<TestFileContainer>>();
            await container.SaveAsync(name, "你好"u8.ToArray());
        });
        // The read runs in a second scope and unit of work, so it sees the committed save and not
        // state held by the first scope.
        await fixture.WithUnitOfWorkAsync(async sp =>
        {
            var container = sp.GetRequiredService<IBlobContainer<TestFileContainer>>();
            Assert.Equal("你好"u8.ToArray(), await container.GetAllBytesAsync(name));
            Assert.True(await container.DeleteAsync(name));
            Assert.False(await container.ExistsAsync(name));
            // GetAsync throws on a missing blob, unlike ExistsAsync, so any exception type is
            // accepted.
            await Assert.ThrowsAnyAsync<Exception>(() => container.GetAsync(name));
        });
    }

    [Fact]
    public async Task The_file_system_backend_round_trips_and_reports_healthy()
    {
        await fixture.WithUnitOfWorkAsync(async sp =>
        {
            // Single fails unless exactly one registered backend has the FileSystem name.
            var backend = sp.GetServices<IBlobBackend>().Single(b => b.Name == FileStorageProviderNames.FileSystem);
            var context = new BlobBackendContext("test-files", Guid.NewGuid().ToString("N"), null);
            await backend.SaveAsync(context, new MemoryStream([1, 2, 3]));
            await using var stream = await backend.GetOrNullAsync(context);
            var copy = new MemoryStream();
            // The stream cannot be null here because the blob was saved just above.
            await stream!.CopyToAsync(copy);
            Assert.Equal(new byte[] { 1, 2, 3 }, copy.ToArray());
            Assert.True(await backend.DeleteAsync(context));
            Assert.True((await backend.CheckHealthAsync()).Healthy);
        });
    }

    [Fact]
    public async Task Each_http_call_writes_an_audit_row()
    {
        var admin = await fixture.LoginAsync();
        await admin.GetJsonAsync("/api/app/scheduled-jobs/get-executors");
        var logs = await fixture.WithUnitOfWorkAsync(async sp =>
            await sp.GetRequiredService<IRepository<AuditLog, Guid>>().GetListAsync(l => l.Url!.Contains("get-executors"), includeDetails: true));
        var log = Assert.Single(logs);
        Assert.Equal("admin", log.UserName);
        Assert.Equal(200, log.HttpStatusCode);
        // The audit action records the app service method behind the get-executors route.
        Assert.Equal("GetExecutorsAsync", Assert.Single(log.Actions).MethodName);
    }
}
