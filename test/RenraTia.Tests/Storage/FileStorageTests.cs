/*
 * The file storage page over HTTP: overview (masked access key, files of every tenant), health with
 * a backend that is down, Database -> FileSystem migration (dry run, move, backfill, missing,
 * source deleted) read back after switching the provider, a school with its own database counted
 * and migrated with the host, and a file stored and read through the
 * S3 provider at the moto_server stand-in that scripts/services.sh starts on localhost:9000.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using RenraTia.AppFileDescriptors;
using Volo.Abp.BlobStoring;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.TenantManagement;

namespace RenraTia.Storage;

/// <summary>
/// Statistics and migrations cover every stored file, so counts are checked as differences or lower
/// bounds, and files are found by their ids.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class FileStorageTests(RenraTiaTestFixture fixture)
{
    /// <summary>
    /// The container name used when asking a backend directly about a blob saved through the file
    /// container or placed by hand.
    /// </summary>
    private const string Container = "renratia-files";

    /// <summary>A host on the same database with other FileStorage settings, and its admin signed in.</summary>
    private async Task<(WebApplicationFactory<Program> Host, HttpClient Admin)> StartHostAsync(params (string Key, string Value)[] settings)
    {
        // WithWebHostBuilder builds another host over the same fixture, and each pair becomes a
        // FileStorage setting: ("S3:BucketName", "renratia") sets FileStorage:S3:BucketName. The
        // caller disposes the host with await using.
        var host = fixture.WithWebHostBuilder(b =>
        {
            foreach (var (key, value) in settings)
            {
                b.UseSetting("FileStorage:" + key, value);
            }
        });
        var admin = host.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });
        // Cookies stay on, so the returned admin client stays signed in; EnsureSuccessStatusCode
        // throws if sign-in fails.
        var login = await admin.PostAsJsonAsync("/api/account/login", new { userNameOrEmailAddress = "admin", password = RenraTiaTestFixture.AdminPassword });
        login.EnsureSuccessStatusCode();
        return (host, admin);
    }

    /// <summary>Stores a file as the file manager does: the blob in RenraTiaFileContainer and its descriptor row.</summary>
    private Task<AppFileDescriptor> StoreAsync(byte[] bytes, string? provider, Guid? tenantId = null, string? blobName = null)
        => fixture.WithUnitOfWorkAsync(async sp =>
        {
            var id = Guid.NewGuid();
            // With no blob name, the bytes are saved under a new id-based name. With a name, no
            // blob is written and the row points at an existing blob, which lets two rows share a
            // blob or a row point at a blob placed on one backend.
            if (blobName == null)
            {
                blobName = $"{id:N}.txt";
                await sp.GetRequiredService<IBlobContainer<RenraTiaFileContainer>>().SaveAsync(blobName, bytes);
            }
            // autoSave writes the row before the unit of work returns. A null provider leaves the
            // row without a recorded backend, and tenantId runs the work inside that tenant.
            return await sp.GetRequiredService<IRepository<AppFileDescriptor, Guid>>().InsertAsync(
                new AppFileDescriptor(id, "a.txt", "text/plain", blobName, bytes.Length, FileContentHash.Compute(bytes), provider), autoSave: true);
        }, tenantId: tenantId);

    /// <summary>
    /// Asks one named backend whether the blob exists, bypassing any read order; Single fails
    /// unless exactly one backend has that name.
    /// </summary>
    private Task<bool> ExistsAsync(string provider, string blobName)
        => fixture.WithUnitOfWorkAsync(sp => sp.GetServices<IBlobBackend>().Single(b => b.Name == provider)
            .ExistsAsync(new BlobBackendContext(Container, blobName, null)));

    private Task<Dictionary<Guid, string?>> ProvidersAsync(params AppFileDescriptor[] files)
        => fixture.WithUnitOfWorkAsync(async sp =>
        {
            // The ids are copied to a list so the repository query can filter rows by them; the
            // result maps each id to its stored provider.
            var ids = files.Select(f => f.Id).ToList();
            var rows = await sp.GetRequiredService<IRepository<AppFileDescriptor, Guid>>().GetListAsync(x => ids.Contains(x.Id));
            return rows.ToDictionary(x => x.Id, x => x.StorageProvider);
        });

    /// <summary>A textbook upload over HTTP: a descriptor whose blob is not in the general file container.</summary>
    private static async Task<Guid> UploadTextbookFileAsync(HttpClient admin, byte[] bytes)
    {
        // The part is posted under the form field "input", the name the textbook upload reads. The
        // returned id is the new descriptor's.
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        var response = await admin.PostAsync("/api/app/textbooks/upload-file", new MultipartFormDataContent { { file, "input", "cover.png" } });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
    }

    [Fact]
    public async Task Overview_masks_the_access_key_and_counts_the_files_of_every_tenant()
    {
        // The FileSystem fallback makes the read order Database then FileSystem. The S3 bucket and
        // keys make S3 count as configured, though no service address is given.
        var (host, admin) = await StartHostAsync(("FallbackProviders:0", "FileSystem"), ("S3:BucketName", "renratia"),
            ("S3:AccessKey", "AKIAEXAMPLEKEY12"), ("S3:SecretKey", "s3-secret-value"));
        await using var _ = host;
        // Read before storing, so later figures are compared as differences; other rows exist too.
        var before = (await admin.GetJsonAsync("/api/app/file-storage/get-overview")).GetProperty("statistics");

        // A new tenant row, created only to store a file under another tenant.
        var tenant = await fixture.WithUnitOfWorkAsync(async sp =>
        {
            var created = await sp.GetRequiredService<ITenantManager>().CreateAsync("files" + Guid.NewGuid().ToString("N")[..8]);
            return (await sp.GetRequiredService<ITenantRepository>().InsertAsync(created, autoSave: true)).Id;
        });
        // Two descriptors share one 3-byte blob, and a third, of 5 bytes, belongs to the tenant.
        // Total bytes grow by 3+3+5=11 and physical bytes by 3+5=8, since the shared blob counts
        // once; all three count as Database files.
        var shared = await StoreAsync([1, 2, 3], "Database");
        await StoreAsync([1, 2, 3], "Database", blobName: shared.BlobName);
        await StoreAsync([4, 5, 6, 7, 8], "Database", tenant);

        var response = await admin.GetAsync("/api/app/file-storage/get-overview");
        var text = await response.Content.ReadAsStringAsync();
        // Neither the secret nor the full access key appears anywhere in the response text.
        Assert.DoesNotContain("s3-secret-value", text);
        Assert.DoesNotContain("AKIAEXAMPLEKEY12", text);
        var overview = JsonDocument.Parse(text).RootElement;
        // The 16-character access key keeps its first four and last four characters around four
        // stars.
        Assert.Equal("AKIA****EY12", overview.GetProperty("configuration").GetProperty("s3AccessKeyMasked").GetString());
        Assert.True(overview.GetProperty("configuration").GetProperty("s3Configured").GetBoolean());
        Assert.Equal(["Database", "FileSystem"], overview.GetProperty("readOrder").EnumerateArray().Select(x => x.GetString()));

        var after = overview.GetProperty("statistics");
        int Delta(string name) => after.GetProperty(name).GetInt32() - before.GetProperty(name).GetInt32();
        int DatabaseFiles(JsonElement s) => s.GetProperty("byProvider").EnumerateArray()
            .Where(p => p.GetProperty("provider").GetString() == "Database").Sum(p => p.GetProperty("fileCount").GetInt32());
        Assert.Equal(3, Delta("totalFiles"));
        Assert.Equal(11, Delta("totalBytes"));
        Assert.Equal(8, Delta("physicalBytes"));
        Assert.Equal(3, DatabaseFiles(after) - DatabaseFiles(before));
    }

    [Fact]
    public async Task Health_reports_a_backend_that_is_down()
    {
        // Nothing listens on the discard port, so the S3 backend cannot be reached.
        var (host, admin) = await StartHostAsync(("S3:ServiceUrl", "http://localhost:9"), ("S3:BucketName", "renratia"),
            ("S3:AccessKey", "AKIAEXAMPLEKEY12"), ("S3:SecretKey", "s3-secret-value"), ("S3:TimeoutSeconds", "5"));
        await using var _ = host;

        // Results are keyed by backend name; ToDictionary throws on a duplicate name.
        var health = (await admin.PostJsonAsync("/api/app/file-storage/check-health")).EnumerateArray()
            .ToDictionary(h => h.GetProperty("name").GetString()!);
        // Database and FileSystem answer. The S3 entry counts as configured but not healthy,
        // because its service cannot be reached within the 5-second timeout set above.
        Assert.True(health["Database"].GetProperty("healthy").GetBoolean());
        Assert.True(health["FileSystem"].GetProperty("healthy").GetBoolean());
        Assert.True(health["Minio"].GetProperty("isConfigured").GetBoolean());
        Assert.False(health["Minio"].GetProperty("healthy").GetBoolean());
    }

    [Fact]
    public async Task A_dry_run_counts_but_changes_nothing_and_unknown_targets_are_refused()
    {
        var admin = await fixture.LoginAsync();
        // A row with no provider, and a textbook upload whose blob lives in another container.
        var file = await StoreAsync([1, 2, 3, 4], null);
        var uploaded = await UploadTextbookFileAsync(admin, [9, 9]);

        // The dry run counts the first row as both backfilled and migrated, and reports the
        // textbook file as an error by its id in "N" form. These counts are lower bounds, because
        // other rows take part too.
        var result = await admin.PostJsonAsync("/api/app/file-storage/migrate", new { targetProvider = "FileSystem", dryRun = true, maxItems = 10000 });
        Assert.True(result.GetProperty("backfilled").GetInt32() >= 1);
        Assert.True(result.GetProperty("migrated").GetInt32() >= 1);
        Assert.Contains(result.GetProperty("errors").EnumerateArray(), e => e.GetString()!.Contains(uploaded.ToString("N")));

        // Nothing was written: both rows still have no provider, and the blob is still in Database
        // and not on the file system.
        var providers = await fixture.WithUnitOfWorkAsync(async sp =>
            await sp.GetRequiredService<IRepository<AppFileDescriptor, Guid>>().GetListAsync(x => x.Id == file.Id || x.Id == uploaded));
        Assert.All(providers, p => Assert.Null(p.StorageProvider));
        Assert.True(await ExistsAsync("Database", file.BlobName!));
        Assert.False(await ExistsAsync("FileSystem", file.BlobName!));

        // An unknown name gives UnknownProvider. The lowercase S3 backend name is recognised
        // regardless of case, but the shared host has no settings for it, so it gives
        // ProviderNotConfigured.
        var unknown = await admin.PostJsonAsync("/api/app/file-storage/migrate", new { targetProvider = "ftp" }, HttpStatusCode.Forbidden);
        Assert.Equal("RenraTia:FileStorage:UnknownProvider", unknown.GetProperty("error").GetProperty("code").GetString());
        var unconfigured = await admin.PostJsonAsync("/api/app/file-storage/migrate", new { targetProvider = "minio" }, HttpStatusCode.Forbidden);
        Assert.Equal("RenraTia:FileStorage:ProviderNotConfigured", unconfigured.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task Migration_moves_backfills_marks_missing_and_files_read_back_after_switching_the_provider()
    {
        var admin = await fixture.LoginAsync();
        // Four cases: a row marked Database, a row with no provider, a textbook upload not in the
        // file container, and a row whose blob was saved straight onto the file system.
        var recorded = await StoreAsync([1, 1, 1], "Database");
        var unrecorded = await StoreAsync([2, 2], null);
        var uploaded = await UploadTextbookFileAsync(admin, [9, 9]);
        var onTarget = Guid.NewGuid().ToString("N") + ".txt";
        await fixture.WithUnitOfWorkAsync(sp => sp.GetServices<IBlobBackend>().Single(b => b.Name == "FileSystem")
            .SaveAsync(new BlobBackendContext(Container, onTarget, null), new MemoryStream([3])));
        var already = await StoreAsync([3], null, blobName: onTarget);

        var result = await admin.PostJsonAsync("/api/app/file-storage/migrate",
            new { targetProvider = "FileSystem", deleteSource = true, maxItems = 10000 });
        // No failures. At least one item, the blob already on the target, is skipped, and the
        // textbook file is marked missing rather than failing.
        Assert.Equal(0, result.GetProperty("failed").GetInt32());
        Assert.True(result.GetProperty("skipped").GetInt32() >= 1);

        var providers = await ProvidersAsync(recorded, unrecorded, already);
        Assert.All(providers.Values, p => Assert.Equal("FileSystem", p));
        Assert.Equal("missing", await fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IRepository<AppFileDescriptor, Guid>>().GetAsync(uploaded)).StorageProvider));
        // deleteSource removed the Database copies of the moved blobs.
        Assert.False(await ExistsAsync("Database", recorded.BlobName!));
        Assert.False(await ExistsAsync("Database", unrecorded.BlobName!));

        // A host that only reads the file system finds the moved files.
        var (host, _) = await StartHostAsync(("Provider", "FileSystem"));
        await using var __ = host;
        // A scope is created to resolve the file container from this host's own services.
        using var scope = host.Services.CreateScope();
        var container = scope.ServiceProvider.GetRequiredService<IBlobContainer<RenraTiaFileContainer>>();
        Assert.Equal(new byte[] { 1, 1, 1 }, await container.GetAllBytesAsync(recorded.BlobName!));
        Assert.Equal(new byte[] { 2, 2 }, await container.GetAllBytesAsync(unrecorded.BlobName!));
    }

    [Fact]
    public async Task Overview_and_migration_include_a_school_with_its_own_database()
    {
        var admin = await fixture.LoginAsync();
        var school = await MultiTenancy.TenantDatabases.ProvisionAsync(admin);
        var schoolAdmin = await fixture.LoginAsync(tenant: school.Name);
        // Local helpers: overview statistics, an upload through the file manager by a given
        // client, a descriptor's provider read inside a tenant, and a migration call.
        async Task<JsonElement> StatisticsAsync() => (await admin.GetJsonAsync("/api/app/file-storage/get-overview")).GetProperty("statistics");
        async Task<Guid> UploadAsync(HttpClient client, byte[] bytes)
        {
            var file = new ByteArrayContent(bytes);
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            var response = await client.PostAsync("/api/app/file-manager/upload", new MultipartFormDataContent { { file, "file", "a.bin" } });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        }
        Task<string?> ProviderAsync(Guid id, Guid? tenantId) => fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IRepository<AppFileDescriptor, Guid>>().GetAsync(id)).StorageProvider, tenantId: tenantId);
        Task<JsonElement> MigrateAsync(object input) => admin.PostJsonAsync("/api/app/file-storage/migrate", input);

        var before = await StatisticsAsync();
        // A dry run before the uploads gives the baseline for the migrated count.
        var dryBefore = await MigrateAsync(new { targetProvider = "FileSystem", dryRun = true, maxItems = 10000 });
        var hostFile = await UploadAsync(admin, [1, 2]);
        var schoolFile = await UploadAsync(schoolAdmin, [3, 4, 5]);

        var after = await StatisticsAsync();
        // The two uploads add two files and 2+3=5 bytes, so the host's overview counts files in
        // the school's own database.
        Assert.Equal(2, after.GetProperty("totalFiles").GetInt32() - before.GetProperty("totalFiles").GetInt32());
        Assert.Equal(5, after.GetProperty("totalBytes").GetInt64() - before.GetProperty("totalBytes").GetInt64());
        var dry = await MigrateAsync(new { targetProvider = "FileSystem", dryRun = true, maxItems = 10000 });
        // The second dry run migrates two more than the baseline, and the school's file is still
        // Database, since dry runs write nothing.
        Assert.Equal(2, dry.GetProperty("migrated").GetInt32() - dryBefore.GetProperty("migrated").GetInt32());
        Assert.Equal("Database", await ProviderAsync(schoolFile, school.Id));

        // The real migration moves both files, including the school's in its own database. A
        // migration without a target then moves them back to Database.
        await MigrateAsync(new { targetProvider = "FileSystem", deleteSource = true, maxItems = 10000 });
        Assert.Equal("FileSystem", await ProviderAsync(hostFile, null));
        Assert.Equal("FileSystem", await ProviderAsync(schoolFile, school.Id));
        await MigrateAsync(new { deleteSource = true, maxItems = 10000 });
        Assert.Equal("Database", await ProviderAsync(hostFile, null));
        Assert.Equal("Database", await ProviderAsync(schoolFile, school.Id));
        // The school admin downloads its file after the round trip and gets the same three bytes.
        var download = await schoolAdmin.PostAsync($"/api/app/file-manager/{schoolFile}/download", null);
        Assert.Equal(new byte[] { 3, 4, 5 }, await download.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task A_file_is_stored_and_read_through_the_s3_provider()
    {
        // Provider selects the S3 backend, given a bucket and keys, and the service at the
        // configured address must be reachable.
        var (host, admin) = await StartHostAsync(("Provider", "Minio"), ("S3:ServiceUrl", "http://localhost:9000"),
            ("S3:BucketName", "renratia-test"), ("S3:AccessKey", "AKIAEXAMPLEKEY12"), ("S3:SecretKey", "s3-secret-value"));
        await using var _ = host;
        // Any bytes will do; they only have to come back unchanged.
        var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 5, 6 };

        var fileId = await UploadTextbookFileAsync(admin, bytes);

        var s3 = host.Services.GetServices<IBlobBackend>().Single(b => b.Name == "Minio");
        // Checked on the S3 backend directly: the textbook blob sits in the "textbook-file"
        // container under the file id in "N" form.
        Assert.True(await s3.ExistsAsync(new BlobBackendContext("textbook-file", fileId.ToString("N"), null)));
        var token = (await admin.GetJsonAsync("/api/app/textbooks/get-download-token")).GetProperty("token").GetString();
        // A new client without the admin's cookie fetches the file with the download token and
        // gets back the uploaded bytes.
        var file = await host.CreateClient().GetAsync($"/api/app/textbooks/get-file?downloadToken={token}&fileId={fileId}");
        Assert.Equal(bytes, await file.Content.ReadAsByteArrayAsync());
    }
}
