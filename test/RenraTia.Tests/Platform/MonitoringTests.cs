/*
 * System monitor: samples taken by the "metric-sampling" job (run now and from the worker) and by
 * sample-now, the trend over them and the snapshot; a rule alerting through the "metric-alert" job
 * and recovering; rule validation, trend buckets and the alert rule's decisions.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Platform.Monitoring;

[Collection(RenraTiaCollection.Name)]
public class MonitoringTests(RenraTiaTestFixture fixture)
{
    /// <summary>
    /// Points at the local host on port 5199, the same host the rule's WeCom webhook posts to, so
    /// the alert test can read back what reached /received/wecom.
    /// </summary>
    private static readonly HttpClient StandIn = new() { BaseAddress = new Uri("http://localhost:5199") };

    [Fact]
    public async Task Metric_sampling_runs_now_and_from_the_worker_and_the_trend_shows_the_samples()
    {
        var admin = await fixture.LoginAsync();
        var job = await admin.PostJsonAsync("/api/app/scheduled-jobs/create",
            new { name = "资源指标采样", jobKey = "metric-sampling", cronExpression = "*/5 * * * *", isEnabled = true });
        var id = job.GetProperty("id").GetGuid();
        var result = await admin.PostJsonAsync($"/api/app/scheduled-jobs/{id}/run-now");
        Assert.StartsWith("已采样：CPU", result.GetString());

        // Backdating NextRunTime by a minute makes the job due, so the single DoWorkInScopeAsync
        // pass on the next line runs it a second time. The saved change must go through the unit
        // of work to be seen by the worker.
        await fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IRepository<ScheduledJob, Guid>>().GetAsync(id)).NextRunTime = DateTime.Now.AddMinutes(-1));
        await fixture.Services.GetRequiredService<ScheduledJobWorker>().DoWorkInScopeAsync();

        // Third sample: run-now, the worker pass and sample-now give the three that the trend
        // check below counts.
        var now = await admin.PostJsonAsync("/api/app/monitor/sample-now");
        Assert.True(now.GetProperty("dbConnections").GetInt32() > 0);

        // One hour comes back as 12 labels, that is 60 minutes split into 5-minute buckets.
        var trend = await admin.GetJsonAsync("/api/app/monitor/get-trend?rangeHours=1");
        Assert.Equal(12, trend.GetProperty("labels").GetArrayLength());
        // Checked as at least 3, not exactly 3, because other tests in the shared collection may
        // also take samples within the hour.
        Assert.True(trend.GetProperty("sampleCount").GetInt32() >= 3);
        // One series per sample source; every sample in this process carries the same source, so
        // exactly one series is expected.
        var series = Assert.Single(trend.GetProperty("series").EnumerateArray());
        // Empty buckets hold null, so the check looks for a number rather than requiring every
        // entry to be one.
        Assert.Contains(series.GetProperty("workingSetMb").EnumerateArray(), v => v.ValueKind == JsonValueKind.Number && v.GetInt64() > 0);
        // A range of 5 hours is answered with 24, so the server replaces a requested range it does
        // not offer.
        Assert.Equal(24, (await admin.GetJsonAsync("/api/app/monitor/get-trend?rangeHours=5")).GetProperty("rangeHours").GetInt32());

        var snapshot = await admin.GetJsonAsync("/api/app/monitor/get");
        Assert.True(snapshot.GetProperty("databaseConnected").GetBoolean());
        Assert.True(snapshot.GetProperty("totalUsers").GetInt64() >= 1);
        Assert.True(snapshot.GetProperty("databaseMaxConnections").GetInt32() > 0);
        // The snapshot's job health list includes the job created above, and after successful runs
        // it is not flagged unhealthy.
        var health = Assert.Single(snapshot.GetProperty("jobs").EnumerateArray(), j => j.GetProperty("id").GetGuid() == id);
        Assert.False(health.GetProperty("unhealthy").GetBoolean());
    }

    [Fact]
    public async Task A_low_threshold_rule_alerts_through_the_job_to_inbox_mail_and_wecom_then_recovers()
    {
        var admin = await fixture.LoginAsync();
        // A fresh key per run lets the webhook record be matched to this test even if other posts
        // have been received.
        var robotKey = Guid.NewGuid();
        // Threshold 1 on working-set megabytes with one consecutive point and no cooldown means
        // the first sample already violates and alerts at once.
        var rule = await admin.PostJsonAsync("/api/app/metric-alert/create", new
        {
            name = "内存告警", metricKind = (int)MetricAlertKind.WorkingSetMb, threshold = 1, consecutivePoints = 1, cooldownMinutes = 0,
            receiverUserId = fixture.AdminUserId, isEnabled = true, emailReceiver = "ops@test.local",
            weComWebhook = $"http://localhost:5199/cgi-bin/webhook/send?key={robotKey}"
        });
        var ruleId = rule.GetProperty("id").GetGuid();
        var job = await admin.PostJsonAsync("/api/app/scheduled-jobs/create",
            new { name = "指标阈值告警", jobKey = "metric-alert", cronExpression = "*/5 * * * *", isEnabled = true });
        // Gives the metric-alert job a fresh sample to evaluate.
        await admin.PostJsonAsync("/api/app/monitor/sample-now");

        // run-now returns the job's text summary, which names the rule and whether it fired.
        var summary = (await admin.PostJsonAsync($"/api/app/scheduled-jobs/{job.GetProperty("id").GetGuid()}/run-now")).GetString();
        Assert.Contains("内存告警：触发告警", summary);
        var wecom = await StandIn.GetFromJsonAsync<JsonElement>("/received/wecom");
        // The robot key travels in the webhook URL's query string and the message content carries
        // the rule name.
        Assert.Contains(wecom.EnumerateArray(), x => x.GetProperty("item").GetProperty("key").GetString() == robotKey.ToString()
            && x.GetProperty("item").GetProperty("content").GetString()!.Contains("内存告警"));
        // The inbox receiver set on the rule gets an alert-level message whose subject names the
        // rule.
        var messages = await admin.GetJsonAsync("/api/app/metric-alert/get-recent-messages?maxCount=10");
        Assert.Contains(messages.EnumerateArray(), m => m.GetProperty("level").GetString() == "告警" && m.GetProperty("subject").GetString()!.Contains("内存告警"));

        // Raising the threshold to 1,000,000 makes the latest sample no longer violate. The update
        // leaves out the mail and webhook receivers.
        await admin.PutJsonAsync($"/api/app/metric-alert/{ruleId}/update", new
        {
            name = "内存告警", metricKind = (int)MetricAlertKind.WorkingSetMb, threshold = 1_000_000, consecutivePoints = 1, cooldownMinutes = 0,
            receiverUserId = fixture.AdminUserId, isEnabled = true
        });
        // evaluate-now reports one recovery because the rule was alerting and its point is now
        // within bounds.
        var recovered = await admin.PostJsonAsync("/api/app/metric-alert/evaluate-now");
        Assert.Equal(1, recovered.GetProperty("recoverCount").GetInt32());
        messages = await admin.GetJsonAsync("/api/app/metric-alert/get-recent-messages?maxCount=10");
        // Index 0 is asserted to be the recovery, so recent messages come newest first.
        Assert.Equal("已恢复", messages[0].GetProperty("level").GetString());
        var rules = await admin.GetJsonAsync("/api/app/metric-alert/get-list");
        // The list holds only this rule, and it is no longer alerting.
        Assert.False(Assert.Single(rules.EnumerateArray()).GetProperty("isAlerting").GetBoolean());
    }

    [Fact]
    public async Task Alert_rules_with_a_bad_threshold_or_receiver_are_refused()
    {
        var admin = await fixture.LoginAsync();
        // A CPU percent threshold of 120 is refused with 403 and the InvalidThreshold code.
        var cpu = await admin.PostJsonAsync("/api/app/metric-alert/create",
            new { name = "CPU", metricKind = (int)MetricAlertKind.CpuPercent, threshold = 120, consecutivePoints = 1 }, HttpStatusCode.Forbidden);
        Assert.Equal("RenraTia:InvalidThreshold", cpu.GetProperty("error").GetProperty("code").GetString());
        // The same 120 is used for DB connections, and the receiver "ops" has no domain part, so
        // the error code here is for the mail receiver.
        var mail = await admin.PostJsonAsync("/api/app/metric-alert/create",
            new { name = "连接数", metricKind = (int)MetricAlertKind.DbConnections, threshold = 120, consecutivePoints = 1, emailReceiver = "ops" }, HttpStatusCode.Forbidden);
        Assert.Equal("RenraTia:InvalidAlertEmailReceiver", mail.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public void Trend_buckets_align_to_the_day_and_average_only_known_values()
    {
        // A 24-hour range uses 30-minute buckets, giving 48 buckets.
        Assert.Equal(30, MetricSampleConsts.ResolveBucketMinutes(24));
        // With 15-minute buckets, 14:47:33 truncates to 14:45:00, and the seconds are dropped too.
        Assert.Equal(new DateTime(2025, 1, 1, 14, 45, 0), MetricTrendReader.TruncateToBucket(new DateTime(2025, 1, 1, 14, 47, 33), 15));
        var from = new DateTime(2025, 1, 1, 15, 0, 0);
        // With 15-minute buckets, minute 29 after the start falls in bucket 29 / 15 = 1.
        Assert.Equal(1, MetricTrendReader.IndexOf(from.AddMinutes(29), from, 15, 4));
        // Minute 60 maps to index 4, which is past the last bucket (index 3) of 4, so -1 is
        // returned; times before the start also give -1.
        Assert.Equal(-1, MetricTrendReader.IndexOf(from.AddMinutes(60), from, 15, 4));
        Assert.Equal(-1, MetricTrendReader.IndexOf(from.AddMinutes(-1), from, 15, 4));

        // Helper building a sample at a minute offset from the start, with a source, CPU and
        // optional connection count; the other fields are fixed.
        MetricSample Sample(string source, int minute, double cpu, int? connections)
            => new(Guid.NewGuid(), from.AddMinutes(minute), source, "m", cpu, 100, 10, 5, connections, null);
        // For source A, minutes 1 and 14 share bucket 0, so CPU averages (10 + 20) / 2 = 15.
        // Minute 90 is bucket 6, outside the 4 buckets, and is dropped. B at minute 31 lands in
        // bucket 2.
        var series = MetricTrendReader.Aggregate(
            [Sample("B", 31, 50, 2), Sample("A", 1, 10, 4), Sample("A", 14, 20, null), Sample("A", 90, 99, 9)], from, 15, 4);
        // Series are ordered by source name, A before B, even though B's sample is listed first.
        Assert.Equal(["A", "B"], series.Select(s => s.Source));
        Assert.Equal([15, null, null, null], series[0].Cpu);
        // The null connection count at minute 14 is skipped, so bucket 0 averages only the known 4
        // rather than (4 + 0) / 2.
        Assert.Equal(4, series[0].DbConnections[0]);
        Assert.Equal(50, series[1].Cpu[2]);
    }

    [Fact]
    public void Alert_rule_fires_after_consecutive_points_stays_quiet_in_cooldown_and_recovers()
    {
        // CPU rule with threshold 80, 2 consecutive points and a 30-minute cooldown; Evaluate's
        // first argument says whether the point violates.
        var rule = new MetricAlertRule(Guid.NewGuid(), "CPU", MetricAlertKind.CpuPercent, 80, 2, 30, null, true, null, null);
        var t = new DateTime(2025, 1, 1, 12, 0, 0);
        // First violation counts 1 of the 2 required points, so no alert yet.
        Assert.Equal(MetricAlertDecision.None, rule.Evaluate(true, t));
        Assert.Equal(MetricAlertDecision.Alert, rule.Evaluate(true, t.AddMinutes(5)));
        // Five minutes after the alert is inside the 30-minute cooldown, so it stays quiet while
        // still violating.
        Assert.Equal(MetricAlertDecision.None, rule.Evaluate(true, t.AddMinutes(10)));
        // t+35 is exactly 30 minutes after the alert at t+5, and the rule alerts again, so the
        // cooldown ends at that boundary.
        Assert.Equal(MetricAlertDecision.Alert, rule.Evaluate(true, t.AddMinutes(35)));
        // The first good point after alerting yields Recover; the next yields None, with the
        // violation counter reset and the alerting flag cleared.
        Assert.Equal(MetricAlertDecision.Recover, rule.Evaluate(false, t.AddMinutes(40)));
        Assert.Equal(MetricAlertDecision.None, rule.Evaluate(false, t.AddMinutes(45)));
        Assert.Equal(0, rule.ConsecutiveViolations);
        Assert.False(rule.IsAlerting);
    }
}
