/*
 * Export center, report subscriptions and imports over HTTP: exports run by the worker and read
 * back (CSV and XLSX), failure, retry, cancel, quota and ownership rules, the cleanup and
 * subscription jobs from run-now and from the scheduler's worker, and the import entry points.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using MiniExcelLibs;
using Npgsql;
using RenraTia.Platform.Exporting;
using RenraTia.Platform.Reporting;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.TenantManagement;
using static RenraTia.TestHttp;

namespace RenraTia.Platform;

/// <summary>
/// Shares the collection fixture, so exports, quotas and scheduled jobs created here live in the
/// same database as the other tests in the collection.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class ExportCenterTests(RenraTiaTestFixture fixture)
{

    /// <summary>
    /// Runs one pass of the export worker in its own scope on demand. Exports stay Queued until a
    /// test calls this, which makes job states predictable.
    /// </summary>
    private Task RunExportWorkerAsync() => fixture.Services.GetRequiredService<ExportJobWorker>().DoWorkInScopeAsync();

    /// <summary>
    /// Creates a role with a random name, grants it exactly the given permission names, then
    /// creates and signs in a user named after that role. With no arguments the user holds no
    /// permissions, which the 403 checks rely on.
    /// </summary>
    private async Task<HttpClient> UserWithAsync(params string[] permissions)
    {
        var admin = await fixture.LoginAsync();
        var role = "ex" + Guid.NewGuid().ToString("N")[..8];
        await admin.PostJsonAsync("/api/identity/roles", new { name = role });
        await admin.PutJsonAsync($"/api/permission-management/roles/{role}/permissions", permissions);
        return await fixture.CreateUserAndLoginAsync(role, role);
    }

    /// <summary>
    /// The format is sent as the integer value of ExportFileFormat. filterText is optional.
    /// </summary>
    private static async Task<JsonElement> ExportAsync(HttpClient client, string providerKey, int format, string? filterText = null)
        => await client.PostJsonAsync("/api/app/export/create", new { providerKey, format, filterText });

    /// <summary>
    /// Creates an enabled job with the five-field cron "0 3 * * *" (minute 0, hour 3). The tests
    /// never wait for that time; they use run-now or force the job due.
    /// </summary>
    private async Task<Guid> CreateScheduledJobAsync(HttpClient admin, string jobKey)
        => (await admin.PostJsonAsync("/api/app/scheduled-jobs/create",
            new { name = jobKey, jobKey, cronExpression = "0 3 * * *", isEnabled = true })).GetProperty("id").GetGuid();

    /// <summary>Makes a scheduled job due and lets the scheduler's worker tick.</summary>
    private async Task RunScheduledJobByWorkerAsync(Guid jobId)
    {
        // Moving NextRunTime a minute into the past makes the job due for the worker pass that
        // follows.
        await fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IRepository<ScheduledJob, Guid>>().GetAsync(jobId)).NextRunTime = DateTime.Now.AddMinutes(-1));
        await fixture.Services.GetRequiredService<ScheduledJobWorker>().DoWorkInScopeAsync();
    }

    /// <summary>
    /// Writes ExpiresAt straight to the table with raw SQL, a minute in the past, so a finished
    /// export looks expired to the cleanup job. Table and column names are quoted because quoted
    /// PostgreSQL identifiers keep their case.
    /// </summary>
    private async Task ExpireAsync(Guid exportJobId)
    {
        await using var connection = new NpgsqlConnection(fixture.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand("UPDATE \"AppExportJobs\" SET \"ExpiresAt\" = @t WHERE \"Id\" = @id", connection);
        command.Parameters.AddWithValue("t", DateTime.Now.AddMinutes(-1));
        command.Parameters.AddWithValue("id", exportJobId);
        await command.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task Audit_logs_export_as_csv_and_xlsx_run_by_the_worker_download_with_their_rows_and_notify_the_owner()
    {
        var admin = await fixture.LoginAsync();
        var providers = await admin.GetJsonAsync("/api/app/export/get-providers");
        // Order() sorts the keys, so the check does not depend on the order the providers are
        // returned in. The host sees exactly these four.
        Assert.Equal(new[] { "audit-logs", "message-logs", "subscription-orders", "tenants" },
            providers.EnumerateArray().Select(p => p.GetProperty("key").GetString()).Order());

        // The filter matches the audit-log entry written by the get-providers call just above, so
        // every exported row carries that URL.
        var csv = await ExportAsync(admin, "audit-logs", (int)ExportFileFormat.Csv, "export/get-providers");
        var xlsx = await ExportAsync(admin, "audit-logs", (int)ExportFileFormat.Xlsx, "export/get-providers");
        // A new job starts Queued and can still be cancelled before the worker picks it up.
        Assert.Equal((int)ExportJobStatus.Queued, csv.GetProperty("status").GetInt32());
        Assert.True(csv.GetProperty("canCancel").GetBoolean());
        // One worker pass processes both queued jobs, CSV and XLSX.
        await RunExportWorkerAsync();

        var csvJob = await admin.GetJsonAsync($"/api/app/export/{csv.GetProperty("id")}/get");
        Assert.Equal((int)ExportJobStatus.Succeeded, csvJob.GetProperty("status").GetInt32());
        var rowCount = csvJob.GetProperty("rowCount").GetInt32();
        Assert.True(rowCount >= 1);
        var download = await admin.GetAsync($"/api/app/export/{csv.GetProperty("id")}/get-download");
        Assert.Equal("text/csv", download.Content.Headers.ContentType!.MediaType);
        // TrimEnd drops the trailing newline. Example: 3 data rows plus a header give 4 lines, so
        // lines.Length - 1 equals rowCount.
        var lines = (await download.Content.ReadAsStringAsync()).TrimEnd().Split('\n');
        // The CSV begins with the UTF-8 byte order mark U+FEFF, followed by the header row.
        Assert.StartsWith("\uFEFF执行时间,操作人,应用,HTTP方法,URL", lines[0]);
        Assert.Equal(rowCount, lines.Length - 1);
        Assert.All(lines.Skip(1), l => Assert.Contains("/api/app/export/get-providers", l));

        var xlsxJob = await admin.GetJsonAsync($"/api/app/export/{xlsx.GetProperty("id")}/get");
        Assert.EndsWith(".xlsx", xlsxJob.GetProperty("fileName").GetString());
        var workbook = await admin.GetByteArrayAsync($"/api/app/export/{xlsx.GetProperty("id")}/get-download");
        // The XLSX download is read with MiniExcel, using the header row as keys, so the "URL"
        // column can be checked on every row.
        var rows = MiniExcel.Query(new MemoryStream(workbook), useHeaderRow: true).Cast<IDictionary<string, object>>().ToList();
        Assert.Equal(xlsxJob.GetProperty("rowCount").GetInt32(), rows.Count);
        Assert.All(rows, r => Assert.Contains("export/get-providers", (string)r["URL"]));

        var inbox = await admin.GetJsonAsync("/api/app/notices/get-my");
        // Finishing an export puts a notice in the owner's inbox that names the generated file.
        Assert.Contains(inbox.GetProperty("items").EnumerateArray(), n =>
            n.GetProperty("content").GetString()!.Contains(xlsxJob.GetProperty("fileName").GetString()!));
    }

    [Fact]
    public async Task Tenant_and_message_log_exports_read_their_sources_and_host_only_providers_stay_on_the_host()
    {
        var admin = await fixture.LoginAsync();
        var name = "exp" + Guid.NewGuid().ToString("N")[..8];
        // The tenant is created inside a unit of work and saved immediately, so the worker's
        // tenants export can read it.
        var tenantId = await fixture.WithUnitOfWorkAsync(async sp =>
        {
            var tenant = await sp.GetRequiredService<ITenantManager>().CreateAsync(name);
            return (await sp.GetRequiredService<ITenantRepository>().InsertAsync(tenant, autoSave: true)).Id;
        });
        var tenants = await ExportAsync(admin, "tenants", (int)ExportFileFormat.Csv, name);
        await RunExportWorkerAsync();
        var tenantCsv = await admin.GetStringAsync($"/api/app/export/{tenants.GetProperty("id")}/get-download");
        // Surrounding commas make the name match as a whole CSV field.
        Assert.Contains($",{name},", tenantCsv);
        Assert.Contains(tenantId.ToString(), tenantCsv);

        // The tenants export finished just above sent an Export.Completed message to the admin, so
        // at least one matching message log exists.
        var messages = await ExportAsync(admin, "message-logs", (int)ExportFileFormat.Csv, "Export.Completed");
        await RunExportWorkerAsync();
        var job = await admin.GetJsonAsync($"/api/app/export/{messages.GetProperty("id")}/get");
        Assert.True(job.GetProperty("rowCount").GetInt32() >= 1);
        var messageCsv = await admin.GetStringAsync($"/api/app/export/{messages.GetProperty("id")}/get-download");
        Assert.Contains("Export.Completed,站内信," + fixture.AdminUserId, messageCsv);

        // CallAsync with a tenantId runs the app service as that tenant. The host-only "tenants"
        // provider is hidden there.
        var tenantSide = await fixture.CallAsync<IExportAppService, List<ExportProviderDto>>(s => s.GetProvidersAsync(), tenantId: tenantId);
        Assert.DoesNotContain(tenantSide, p => p.Key == "tenants");
        // Asking for the hidden provider from the tenant side throws BusinessException with code
        // 020006.
        var refused = await Assert.ThrowsAsync<BusinessException>(() => fixture.CallAsync<IExportAppService, ExportJobDto>(
            s => s.CreateAsync(new CreateExportJobInput { ProviderKey = "tenants" }), tenantId: tenantId));
        Assert.Equal("RenraTia:020006", refused.Code);
    }

    [Fact]
    public async Task A_failed_export_is_retried_cancelled_and_deleted_within_the_quota_and_only_by_its_owner()
    {
        // This user holds only the export center permission, so quota and ownership rules apply to
        // it.
        var user = await UserWithAsync("RenraTia.ExportCenter");
        // With format 7 the worker marks the job Failed and stores an error message, as the next
        // assertions expect.
        var failing = await ExportAsync(user, "audit-logs", 7);
        var id = failing.GetProperty("id").GetGuid();
        await RunExportWorkerAsync();
        var failed = await user.GetJsonAsync($"/api/app/export/{id}/get");
        Assert.Equal((int)ExportJobStatus.Failed, failed.GetProperty("status").GetInt32());
        Assert.False(string.IsNullOrEmpty(failed.GetProperty("errorMessage").GetString()));
        Assert.Equal(1, (await user.GetJsonAsync("/api/app/export/get-summary")).GetProperty("failedCount").GetInt32());

        // Retrying a failed job requeues it. Retrying it again while Queued is refused with
        // 020007, and deleting a job that is still queued is refused with 020001.
        Assert.Equal((int)ExportJobStatus.Queued, (await user.PostJsonAsync($"/api/app/export/{id}/retry")).GetProperty("status").GetInt32());
        Assert.Equal("RenraTia:020007", Code(await user.PostJsonAsync($"/api/app/export/{id}/retry", null, HttpStatusCode.Forbidden)));
        Assert.Equal("RenraTia:020001", Code(await user.DeleteJsonAsync($"/api/app/export/{id}/delete", HttpStatusCode.Forbidden)));

        // The retried job and two more use up the quota of three.
        var others = new[] { await ExportAsync(user, "audit-logs", 0), await ExportAsync(user, "message-logs", 0) };
        // Three active jobs (the retried one plus the two above) leave remainingQuota at 0.
        Assert.Equal(0, (await user.GetJsonAsync("/api/app/export/get-summary")).GetProperty("remainingQuota").GetInt32());
        // A fourth create is refused with 020004. Code, from TestHttp, reads the error code out of
        // the response body.
        Assert.Equal("RenraTia:020004", Code(await user.PostJsonAsync("/api/app/export/create",
            new { providerKey = "audit-logs", format = 0 }, HttpStatusCode.Forbidden)));

        var stranger = await UserWithAsync("RenraTia.ExportCenter");
        // Another user with the same permission gets 020002 on someone else's job and sees none of
        // them in the list. The admin below can still read it.
        Assert.Equal("RenraTia:020002", Code(await stranger.GetJsonAsync($"/api/app/export/{id}/get", HttpStatusCode.Forbidden)));
        Assert.Equal(0, (await stranger.GetJsonAsync("/api/app/export/get-list")).GetProperty("totalCount").GetInt32());
        var admin = await fixture.LoginAsync();
        Assert.Equal(id, (await admin.GetJsonAsync($"/api/app/export/{id}/get")).GetProperty("id").GetGuid());

        // The two extra jobs are cancelled while still queued.
        foreach (var job in others)
        {
            await user.PostJsonAsync($"/api/app/export/{job.GetProperty("id")}/cancel");
        }
        // Cancelling stores the cancellation text as errorMessage. A cancelled job cannot be
        // downloaded (020005), but it can be deleted, after which it returns 404.
        var cancelled = await user.PostJsonAsync($"/api/app/export/{id}/cancel");
        Assert.Equal("已取消", cancelled.GetProperty("errorMessage").GetString());
        Assert.Equal("RenraTia:020005", Code(await user.GetJsonAsync($"/api/app/export/{id}/get-download", HttpStatusCode.Forbidden)));
        await user.DeleteJsonAsync($"/api/app/export/{id}/delete");
        await user.GetJsonAsync($"/api/app/export/{id}/get", HttpStatusCode.NotFound);

        // An end time earlier than the start time is refused with 010001, and an unknown provider
        // with 020003.
        Assert.Equal("RenraTia:010001", Code(await user.PostJsonAsync("/api/app/export/create",
            new { providerKey = "audit-logs", format = 0, startTime = "2024-02-01", endTime = "2024-01-01" }, HttpStatusCode.Forbidden)));
        Assert.Equal("RenraTia:020003", Code(await user.PostJsonAsync("/api/app/export/create",
            new { providerKey = "no-such", format = 0 }, HttpStatusCode.Forbidden)));
        // A user with no permissions cannot even list the providers.
        await (await UserWithAsync()).GetJsonAsync("/api/app/export/get-providers", HttpStatusCode.Forbidden);
    }

    [Fact]
    public async Task Cleanup_removes_a_schools_expired_files_from_run_now_and_from_the_worker()
    {
        var host = await fixture.LoginAsync();
        // Provisions a school tenant with its own database and signs in as its admin. The host
        // owns the cleanup job, so the test shows that a host-side run reaches tenant exports.
        var admin = await fixture.LoginAsync(tenant: (await MultiTenancy.TenantDatabases.ProvisionAsync(host)).Name);
        var first = (await ExportAsync(admin, "audit-logs", 0, "cleanup")).GetProperty("id").GetGuid();
        var second = (await ExportAsync(admin, "audit-logs", 1, "cleanup")).GetProperty("id").GetGuid();
        await RunExportWorkerAsync();

        // Only the first export is expired, so the run-now summary counts 1 job and 1 deleted
        // file.
        await ExpireAsync(first);
        var cleanup = await CreateScheduledJobAsync(host, "export-job-cleanup");
        Assert.Equal("清理过期导出任务 1 个，删除文件 1 个", (await host.PostJsonAsync($"/api/app/scheduled-jobs/{cleanup}/run-now")).GetString());
        var expired = await admin.GetJsonAsync($"/api/app/export/{first}/get");
        Assert.Equal((int)ExportJobStatus.Expired, expired.GetProperty("status").GetInt32());
        Assert.Equal("RenraTia:020005", Code(await admin.GetJsonAsync($"/api/app/export/{first}/get-download", HttpStatusCode.Forbidden)));
        // The second export is untouched and still downloadable.
        Assert.True((await admin.GetJsonAsync($"/api/app/export/{second}/get")).GetProperty("canDownload").GetBoolean());

        // The second export is then expired and cleaned by a worker tick instead of run-now.
        await ExpireAsync(second);
        await RunScheduledJobByWorkerAsync(cleanup);
        Assert.Equal((int)ExportJobStatus.Expired, (await admin.GetJsonAsync($"/api/app/export/{second}/get")).GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task A_report_subscription_queues_an_excel_export_as_its_owner_on_run_now_and_on_its_schedule()
    {
        var owner = await UserWithAsync("RenraTia.ExportCenter");
        var name = "日报" + Guid.NewGuid().ToString("N")[..6];
        // Random 8-character prefixes for both recipient addresses let the test count only its own
        // mails among everything the mail receiver has stored.
        var mail = Guid.NewGuid().ToString("N")[..8];
        var subscription = await owner.PostJsonAsync("/api/app/report-subscription/create", new
        {
            name, providerKey = "audit-logs", cronExpression = "0 8 * * *", isEnabled = true,
            recipients = $"{mail}a@example.com; {mail}b@example.com"
        });
        var id = subscription.GetProperty("id").GetGuid();
        Assert.Equal("审计日志", subscription.GetProperty("providerDisplayName").GetString());

        // Run-now queues an export as the owner and mails each recipient in the "; "-separated
        // list: 2 here.
        var run = await owner.PostJsonAsync($"/api/app/report-subscription/{id}/run-now");
        Assert.True(run.GetProperty("success").GetBoolean(), run.ToString());
        Assert.Equal(2, run.GetProperty("notifiedRecipients").GetInt32());
        // Reads every received mail and counts those whose first recipient starts with this test's
        // prefix and whose subject carries the subscription name.
        var mails = await new HttpClient().GetFromJsonAsync<JsonElement>("http://localhost:5199/received/mail");
        Assert.Equal(2, mails.EnumerateArray().Count(m => m.GetProperty("item").GetProperty("to")[0].GetString()!.StartsWith(mail)
            && m.GetProperty("item").GetProperty("subject").GetString() == "报表订阅：" + name));
        await RunExportWorkerAsync();
        var job = await owner.GetJsonAsync($"/api/app/export/{run.GetProperty("exportJobId")}/get");
        Assert.Equal((int)ExportJobStatus.Succeeded, job.GetProperty("status").GetInt32());
        // The subscription's export belongs to the subscription owner, not to whoever triggered
        // the run.
        Assert.Equal(subscription.GetProperty("ownerUserId").GetGuid(), job.GetProperty("creatorId").GetGuid());

        var admin = await fixture.LoginAsync();
        var dispatch = await CreateScheduledJobAsync(admin, "report-subscription");
        // Puts the subscription's NextRunTime a minute in the past. It is called before each
        // dispatch because every run moves NextRunTime forward.
        async Task MakeDueAsync() => await fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IRepository<ReportSubscription, Guid>>().GetAsync(id)).NextRunTime = DateTime.Now.AddMinutes(-1));
        await MakeDueAsync();
        Assert.StartsWith("已执行 1 个报表订阅", (await admin.PostJsonAsync($"/api/app/scheduled-jobs/{dispatch}/run-now")).GetString());
        await MakeDueAsync();
        await RunScheduledJobByWorkerAsync(dispatch);
        var after = await owner.GetJsonAsync($"/api/app/report-subscription/{id}/get");
        // 3 runs: the subscription's own run-now, the dispatch job's run-now, and the worker tick.
        // Each run queued one export, hence 3 in the list.
        Assert.Equal(3, after.GetProperty("runCount").GetInt32());
        Assert.True(after.GetProperty("nextRunTime").GetDateTime() > DateTime.Now);
        Assert.Equal(3, (await owner.GetJsonAsync("/api/app/export/get-list")).GetProperty("totalCount").GetInt32());
        // Processes the two exports queued by the dispatch runs.
        await RunExportWorkerAsync();

        var stranger = await UserWithAsync("RenraTia.ExportCenter");
        // A non-owner's update is refused with 020006. The owner's update with a cron that cannot
        // be parsed is refused with 010001.
        Assert.Equal("RenraTia:020006", Code(await stranger.PutJsonAsync($"/api/app/report-subscription/{id}/update",
            new { name, providerKey = "audit-logs", cronExpression = "0 9 * * *", isEnabled = true }, HttpStatusCode.Forbidden)));
        Assert.Equal("RenraTia:010001", Code(await owner.PutJsonAsync($"/api/app/report-subscription/{id}/update",
            new { name, providerKey = "audit-logs", cronExpression = "every day", isEnabled = true }, HttpStatusCode.Forbidden)));
        // Creating a subscription for an unknown provider is refused with 020003.
        Assert.Equal("RenraTia:020003", Code(await owner.PostJsonAsync("/api/app/report-subscription/create",
            new { name, providerKey = "no-such", cronExpression = "0 8 * * *", isEnabled = true }, HttpStatusCode.Forbidden)));
        await owner.DeleteJsonAsync($"/api/app/report-subscription/{id}/delete");
    }

    [Fact]
    public async Task Imports_refuse_unknown_scenes_and_their_history_needs_the_imports_permission()
    {
        var admin = await fixture.LoginAsync();
        Assert.Equal(JsonValueKind.Array, (await admin.GetJsonAsync("/api/app/import/get-scenes")).ValueKind);
        // An unknown scene is refused with 403 before the uploaded bytes are read as a workbook.
        // The message names the scene.
        var upload = await admin.PostAsync("/api/app/import/upload?scene=NoSuchScene",
            new MultipartFormDataContent { { new ByteArrayContent([1, 2, 3]), "file", "a.xlsx" } });
        Assert.Equal(HttpStatusCode.Forbidden, upload.StatusCode);
        Assert.Contains("未知的导入场景：NoSuchScene", await upload.Content.ReadAsStringAsync());
        await admin.PostJsonAsync("/api/app/import/download-template?scene=NoSuchScene", null, HttpStatusCode.Forbidden);
        await admin.GetJsonAsync("/api/app/import/get-sessions");
        // A session id that does not exist returns 404.
        await admin.GetJsonAsync($"/api/app/import/get-rows?sessionId={Guid.NewGuid()}", HttpStatusCode.NotFound);

        // A user without permissions may still list the scenes, but the import history needs the
        // imports permission.
        var user = await UserWithAsync();
        await user.GetJsonAsync("/api/app/import/get-scenes");
        await user.GetJsonAsync("/api/app/import/get-sessions", HttpStatusCode.Forbidden);
    }
}
