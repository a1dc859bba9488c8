/*
 * Messaging: test SMS through each provider read back at the stand-in (stubs/ExternalServices,
 * started by scripts/services.sh), template dispatch to inbox, mail and WeCom, a failed send
 * retried by the outbox job (run now and worker) with the job's health on the monitor, the retry
 * budget, and the realtime push.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using RenraTia.Platform.Messaging;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Platform;

/// <summary>
/// Shares the collection fixture. The SMS settings changed here are saved in the shared database,
/// so each test restores the Generic provider at its end.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class MessagingTests(RenraTiaTestFixture fixture)
{
    /// <summary>
    /// One static client for the whole class. It reads back what the services received under
    /// /received/{kind}.
    /// </summary>
    private static readonly HttpClient StandIn = new() { BaseAddress = new Uri("http://localhost:5199") };

    /// <summary>
    /// Random.Next has an exclusive upper bound, so the suffix is always 8 digits (10000000 to
    /// 99999998). That gives an 11-digit number starting with 139, unique enough to find its own
    /// message.
    /// </summary>
    private static string NewPhone() => "139" + Random.Shared.Next(10000000, 99999999);

    /// <summary>
    /// Fetches everything received of one kind, unwraps each "item", and returns the last match,
    /// the most recent one. It returns null when nothing matches.
    /// </summary>
    private static async Task<JsonElement?> FindReceivedAsync(string kind, Func<JsonElement, bool> match)
    {
        var items = await StandIn.GetFromJsonAsync<JsonElement>("/received/" + kind);
        return items.EnumerateArray().Select(x => x.GetProperty("item")).Where(match).Select(x => (JsonElement?)x).LastOrDefault();
    }

    /// <summary>Saves the SMS settings shown by the page with the given changes (secrets sent back masked).</summary>
    private static async Task SaveSmsAsync(HttpClient admin, Action<Dictionary<string, object?>> change)
    {
        // The page's current settings are read first. Round-tripping the whole form as a
        // dictionary keeps every field the test does not change.
        var current = await admin.GetJsonAsync("/api/app/sms-settings/get");
        var form = JsonSerializer.Deserialize<Dictionary<string, object?>>(current.GetRawText())!;
        change(form);
        await admin.PostJsonAsync("/api/app/sms-settings/save", form);
    }

    [Fact]
    public async Task A_test_sms_goes_through_each_provider_and_reaches_the_vendor()
    {
        var admin = await fixture.LoginAsync();
        var shown = await admin.GetJsonAsync("/api/app/sms-settings/get");
        // The access key id is shown masked, not in full.
        Assert.Equal("LTA******ev01", shown.GetProperty("aliyunAccessKeyId").GetString());

        // Each provider name is paired with the vendor label the receiving service records for the
        // request it got.
        foreach (var (provider, vendor) in new[] { ("Generic", "generic"), ("Aliyun", "aliyun"), ("Tencent", "tencent") })
        {
            await SaveSmsAsync(admin, f => f["provider"] = provider);
            var phone = NewPhone();
            var result = await admin.PostJsonAsync("/api/app/sms-settings/send-test", new { phone });
            Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
            Assert.Equal(provider, result.GetProperty("provider").GetString());
            // The received SMS is matched by phone suffix, and its vendor label shows which
            // provider sent it.
            var sms = await FindReceivedAsync("sms", x => x.GetProperty("phone").GetString()!.EndsWith(phone));
            Assert.Equal(vendor, sms!.Value.GetProperty("vendor").GetString());
            Assert.Equal("RenraTia 测试短信：短信网关配置成功。", sms.Value.GetProperty("content").GetString());
        }

        // The File provider writes to a fresh temp file, which the test reads back directly.
        var file = Path.Combine(Path.GetTempPath(), $"sms-{Guid.NewGuid():N}.log");
        await SaveSmsAsync(admin, f => { f["provider"] = "File"; f["capturedFilePath"] = file; });
        var filePhone = NewPhone();
        await admin.PostJsonAsync("/api/app/sms-settings/send-test", new { phone = filePhone, content = "你好" });
        Assert.Contains(filePhone, await File.ReadAllTextAsync(file));

        var saved = await admin.GetJsonAsync("/api/app/sms-settings/get");
        // After saving, the settings come from the database and resolve to the File provider.
        Assert.Equal("database", saved.GetProperty("source").GetString());
        Assert.Equal("File", saved.GetProperty("resolvedProvider").GetString());
        await SaveSmsAsync(admin, f => f["provider"] = "Generic");
    }

    [Fact]
    public async Task Vendor_refusals_and_missing_settings_come_back_as_errors()
    {
        var admin = await fixture.LoginAsync();
        // A wrong secret makes the vendor refuse the request. The send reports success false and
        // carries the vendor's signature error.
        await SaveSmsAsync(admin, f => { f["provider"] = "Aliyun"; f["aliyunAccessKeySecret"] = "wrong-secret"; });
        var refused = await admin.PostJsonAsync("/api/app/sms-settings/send-test", new { phone = NewPhone() });
        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.Contains("SignatureDoesNotMatch", refused.GetProperty("error").GetString());

        await SaveSmsAsync(admin, f => { f["provider"] = "Tencent"; });
        // A 5-digit phone is rejected by the vendor with IncorrectPhoneNumber.
        var badPhone = await admin.PostJsonAsync("/api/app/sms-settings/send-test", new { phone = "12345" });
        Assert.Contains("IncorrectPhoneNumber", badPhone.GetProperty("error").GetString());

        // An empty apiKey leaves the Generic gateway unusable. The error starts with the
        // gateway-unavailable text, and no provider resolves.
        await SaveSmsAsync(admin, f => { f["provider"] = "Generic"; f["apiKey"] = ""; });
        var incomplete = await admin.PostJsonAsync("/api/app/sms-settings/send-test", new { phone = NewPhone() });
        Assert.StartsWith("网关不可用", incomplete.GetProperty("error").GetString());
        Assert.Equal(JsonValueKind.Null, (await admin.GetJsonAsync("/api/app/sms-settings/get")).GetProperty("resolvedProvider").ValueKind);
        // Restores the working Generic key so later tests can send.
        await SaveSmsAsync(admin, f => { f["provider"] = "Generic"; f["apiKey"] = "renratia-sms-dev-key"; });
    }

    [Fact]
    public async Task A_template_is_rendered_and_delivered_to_inbox_mail_and_wecom()
    {
        var admin = await fixture.LoginAsync();
        var user = await admin.PostJsonAsync("/api/identity/users", new { userName = "oncall", email = "oncall@test.local", password = RenraTiaTestFixture.AdminPassword });
        var userId = user.GetProperty("id").GetGuid();
        var robotKey = Guid.NewGuid();

        // Calls the dispatcher directly inside a unit of work. A user id as Receiver sends to that
        // user's inbox, and the secondary receivers add a mail address and a webhook URL carrying
        // a random robot key.
        var result = await fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IMessageDispatcher>().SendAsync(new MessageSendRequest
        {
            TemplateCode = "Monitor.MetricAlert",
            Receiver = userId.ToString(),
            SecondaryReceivers =
            {
                [MessageChannel.Email] = "ops@test.local",
                [MessageChannel.WeCom] = $"http://localhost:5199/cgi-bin/webhook/send?key={robotKey}"
            },
            Model = { ["level"] = "告警", ["title"] = "CPU：连续 3 点", ["detail"] = "CPU = 95.0" }
        }));
        Assert.True(result.IsSuccess, result.ErrorMessage);

        var inbox = await (await fixture.LoginAsync("oncall")).GetJsonAsync("/api/app/notices/get-my");
        Assert.Equal("【告警】CPU：连续 3 点", inbox.GetProperty("items")[0].GetProperty("title").GetString());
        var mail = await FindReceivedAsync("mail", x => x.GetProperty("to")[0].GetString() == "ops@test.local");
        Assert.Equal("【告警】CPU：连续 3 点", mail!.Value.GetProperty("subject").GetString());
        Assert.Contains("CPU = 95.0", mail.Value.GetProperty("body").GetString());
        Assert.NotNull(await FindReceivedAsync("wecom", x => x.GetProperty("key").GetString() == robotKey.ToString()));

        // An empty Receiver and an invalid robot key make the send fail, with the webhook's error
        // code 93000 in the message.
        var badRobot = await fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IMessageDispatcher>().SendAsync(new MessageSendRequest
        {
            TemplateCode = "Export.Completed",
            Receiver = "",
            SecondaryReceivers = { [MessageChannel.WeCom] = "http://localhost:5199/cgi-bin/webhook/send?key=not-a-key" },
            Model = { ["providerName"] = "审计日志", ["success"] = false, ["errorMessage"] = "超时" }
        }));
        Assert.False(badRobot.IsSuccess);
        Assert.Contains("93000", badRobot.ErrorMessage);
        // A template code that does not exist makes the send fail.
        var unknown = await fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IMessageDispatcher>().SendAsync(new MessageSendRequest { TemplateCode = "No.Such" }));
        Assert.False(unknown.IsSuccess);
    }

    [Fact]
    public async Task A_failed_send_is_retried_by_the_outbox_job_run_now_and_from_the_worker()
    {
        var admin = await fixture.LoginAsync();
        // Creates the outbox scan job. Its cron is every 5 minutes, but the test runs it only on
        // demand.
        var job = await admin.PostJsonAsync("/api/app/scheduled-jobs/create",
            new { name = "消息重发", jobKey = "message-outbox-scan", cronExpression = "*/5 * * * *", isEnabled = true });
        var jobId = job.GetProperty("id").GetGuid();
        // Reads this job's unhealthy flag from the monitor page.
        async Task<bool> UnhealthyAsync() => (await admin.GetJsonAsync("/api/app/monitor/get")).GetProperty("jobs").EnumerateArray()
            .Single(j => j.GetProperty("id").GetGuid() == jobId).GetProperty("unhealthy").GetBoolean();

        // Two passes. The first drives the retry with run-now and first lets one retry fail. The
        // second lets the scheduler's worker run the job.
        foreach (var fromWorker in new[] { false, true })
        {
            // The SMS vendor refuses (wrong secret), so the send fails and waits in the outbox.
            await SaveSmsAsync(admin, f => { f["provider"] = "Aliyun"; f["aliyunAccessKeySecret"] = "wrong-secret"; });
            var phone = NewPhone();
            var result = await fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IMessageDispatcher>().SendAsync(new MessageSendRequest
            {
                TemplateCode = "Education.BalanceAlert",
                Receiver = phone,
                Model = { ["studentName"] = "小明", ["className"] = "钢琴一班", ["remainingSessions"] = 2, ["threshold"] = 3 }
            }));
            Assert.False(result.IsSuccess);
            // FindLogAsync looks the log up by receiver, relying on the random phone being unique.
            Assert.Equal(MessageSendStatus.Failed, (await FindLogAsync(phone)).Status);
            // Only this send is due, so a run's counts are its own.
            const string due = "UPDATE \"AppMessageLogs\" SET \"NextRetryTime\" = CASE WHEN \"Receiver\" = @p THEN @t END";
            // The CASE sets NextRetryTime to a minute ago for this phone's log and to NULL for
            // every other row. That is why the scan counts exactly 1.
            if (!fromWorker)
            {
                // A resend that fails again marks the job unhealthy on the monitor.
                await ExecuteSqlAsync(due, phone);
                Assert.Equal("扫描 1 条，重发成功 0 条，失败 1 条", (await admin.PostJsonAsync($"/api/app/scheduled-jobs/{jobId}/run-now")).GetString());
                Assert.True(await UnhealthyAsync());
            }

            // Restores the working secret, then makes the log due again for a successful resend.
            await SaveSmsAsync(admin, f => f["aliyunAccessKeySecret"] = "renratia-aliyun-dev-secret");
            await ExecuteSqlAsync(due, phone);
            if (fromWorker)
            {
                // The same helper binds the job id to @p and a minute ago to @t, making the job
                // due for the worker tick.
                await ExecuteSqlAsync("UPDATE \"AppScheduledJobs\" SET \"NextRunTime\" = @t WHERE \"Id\" = @p", jobId);
                await fixture.Services.GetRequiredService<ScheduledJobWorker>().DoWorkInScopeAsync();
            }
            else
            {
                var run = await admin.PostJsonAsync($"/api/app/scheduled-jobs/{jobId}/run-now");
                Assert.Equal("扫描 1 条，重发成功 1 条", run.GetString());
                // A successful run clears the unhealthy flag set by the failed run before it.
                Assert.False(await UnhealthyAsync());
            }

            var log = await FindLogAsync(phone);
            Assert.Equal(MessageSendStatus.Success, log.Status);
            // RetryCount counts failed retries. The run-now pass had one failed resend before
            // success (1). The worker pass succeeded on its first resend (0).
            Assert.Equal(fromWorker ? 0 : 1, log.RetryCount);
            var sms = await FindReceivedAsync("sms", x => x.GetProperty("phone").GetString() == phone);
            // The SMS body is the BalanceAlert template rendered with the four model values.
            Assert.Equal("小明 在「钢琴一班」的剩余课时为 2 节，已低于提醒线 3 节，请及时续费。", sms!.Value.GetProperty("content").GetString());
        }
        // Switches back to Generic; the working secret saved above stays in place.
        await SaveSmsAsync(admin, f => f["provider"] = "Generic");
    }

    [Fact]
    public void Failed_retries_back_off_and_stop_at_the_budget()
    {
        var log = new MessageLog(Guid.NewGuid(), null, "T", MessageChannel.Sms, "1", "s", "c");
        var now = new DateTime(2025, 1, 1, 8, 0, 0);
        // A first failure that is not a retry schedules the next attempt 1 minute after now.
        log.MarkFailed("down", now, isRetry: false);
        Assert.Equal(now.AddMinutes(1), log.NextRetryTime);
        log.MarkFailed("down", now, isRetry: true);
        log.MarkFailed("down", now, isRetry: true);
        // After two failed retries the delay has grown to 4 minutes from now.
        Assert.Equal(now.AddMinutes(4), log.NextRetryTime);
        log.MarkFailed("down", now, isRetry: true);
        // The third failed retry reaches MaxRetryCount. NextRetryTime becomes null, so the outbox
        // scan will not pick the log up again.
        Assert.Equal(MessageLog.MaxRetryCount, log.RetryCount);
        Assert.Null(log.NextRetryTime);
    }

    [Fact]
    public async Task An_export_completed_push_reaches_the_signed_in_user()
    {
        // Cookies are not handled automatically here, so the auth cookie can be read from
        // Set-Cookie and passed to the hub by hand.
        using var login = fixture.CreateClient(new() { HandleCookies = false });
        var response = await login.PostAsJsonAsync("/api/account/login", new { userNameOrEmailAddress = "admin", password = RenraTiaTestFixture.AdminPassword });
        // Keeps only the name=value part of each Set-Cookie header and joins them into a single
        // Cookie header.
        var cookie = string.Join("; ", response.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]));
        await using var connection = new HubConnectionBuilder().WithUrl(new Uri(fixture.Server.BaseAddress, "signalr-hubs/notifications"), o =>
        {
            // Requests go through the in-memory test server's handler. Long polling works there
            // because it uses ordinary HTTP requests.
            o.HttpMessageHandlerFactory = _ => fixture.Server.CreateHandler();
            o.Transports = HttpTransportType.LongPolling;
            o.Headers["Cookie"] = cookie;
        }).Build();
        // TrySetResult ignores any later pushes once the first notification has completed the
        // task.
        var pushed = new TaskCompletionSource<RealtimeExportNotification>();
        connection.On<RealtimeExportNotification>("ExportCompleted", n => pushed.TrySetResult(n));
        await connection.StartAsync();

        var jobId = Guid.NewGuid();
        // The notifier is called directly for the admin user. The hub connection above, signed in
        // as admin, should receive it.
        await fixture.Services.GetRequiredService<IRealtimeNotifier>().NotifyExportCompletedAsync(null, fixture.AdminUserId,
            new RealtimeExportNotification { JobId = jobId, ProviderName = "审计日志", IsSuccess = true });
        // WaitAsync fails the test with a timeout if no push arrives within 10 seconds.
        Assert.Equal(jobId, (await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10))).JobId);
    }

    /// <summary>
    /// Loads the single message log whose receiver is the given phone.
    /// </summary>
    private Task<MessageLog> FindLogAsync(string receiver)
        => fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<MessageLog, Guid>>().GetAsync(x => x.Receiver == receiver));

    private async Task ExecuteSqlAsync(string sql, object value)
    {
        await using var connection = new NpgsqlConnection(fixture.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("p", value);
        command.Parameters.AddWithValue("t", DateTime.Now.AddMinutes(-1));
        await command.ExecuteNonQueryAsync();
    }
}
