/*
 * System monitor: samples taken by the "metric-sampling" job (run now and from the worker) and
 * the trend over them; trend buckets; the alert rule's decisions.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Platform.Monitoring;

[Collection(RenraTiaCollection.Name)]
public class MonitoringTests(RenraTiaTestFixture fixture)
{
    [Fact]
    public async Task Metric_sampling_runs_now_and_from_the_worker_and_the_trend_shows_the_samples()
    {
        var admin = await fixture.LoginAsync();
        var job = await admin.PostJsonAsync("/api/app/scheduled-jobs/create",
            new { name = "资源指标采样", jobKey = "metric-sampling", cronExpression = "*/5 * * * *", isEnabled = true });
        var id = job.GetProperty("id").GetGuid();
        var result = await admin.PostJsonAsync($"/api/app/scheduled-jobs/{id}/run-now");
        Assert.StartsWith("已采样：CPU", result.GetString());

        await fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IRepository<ScheduledJob, Guid>>().GetAsync(id)).NextRunTime = DateTime.Now.AddMinutes(-1));
        await fixture.Services.GetRequiredService<ScheduledJobWorker>().DoWorkInScopeAsync();

        var trend = await fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IMetricTrendReader>().ReadAsync(1));
        Assert.Equal(12, trend.Labels.Count);
        Assert.True(trend.SampleCount >= 2);
        var series = Assert.Single(trend.Series);
        Assert.Contains(series.WorkingSetMb, v => v > 0);
        Assert.Contains(series.DbConnections, v => v > 0);
    }

    [Fact]
    public void Trend_buckets_align_to_the_day_and_average_only_known_values()
    {
        Assert.Equal(30, MetricSampleConsts.ResolveBucketMinutes(24));
        Assert.Equal(new DateTime(2025, 1, 1, 14, 45, 0), MetricTrendReader.TruncateToBucket(new DateTime(2025, 1, 1, 14, 47, 33), 15));
        var from = new DateTime(2025, 1, 1, 15, 0, 0);
        Assert.Equal(1, MetricTrendReader.IndexOf(from.AddMinutes(29), from, 15, 4));
        Assert.Equal(-1, MetricTrendReader.IndexOf(from.AddMinutes(60), from, 15, 4));
        Assert.Equal(-1, MetricTrendReader.IndexOf(from.AddMinutes(-1), from, 15, 4));

        MetricSample Sample(string source, int minute, double cpu, int? connections)
            => new(Guid.NewGuid(), from.AddMinutes(minute), source, "m", cpu, 100, 10, 5, connections, null);
        var series = MetricTrendReader.Aggregate(
            [Sample("B", 31, 50, 2), Sample("A", 1, 10, 4), Sample("A", 14, 20, null), Sample("A", 90, 99, 9)], from, 15, 4);
        Assert.Equal(["A", "B"], series.Select(s => s.Source));
        Assert.Equal([15, null, null, null], series[0].Cpu);
        Assert.Equal(4, series[0].DbConnections[0]);
        Assert.Equal(50, series[1].Cpu[2]);
    }

    [Fact]
    public void Alert_rule_fires_after_consecutive_points_stays_quiet_in_cooldown_and_recovers()
    {
        var rule = new MetricAlertRule(Guid.NewGuid(), "CPU", MetricAlertKind.CpuPercent, 80, 2, 30, null, true, null, null);
        var t = new DateTime(2025, 1, 1, 12, 0, 0);
        Assert.Equal(MetricAlertDecision.None, rule.Evaluate(true, t));
        Assert.Equal(MetricAlertDecision.Alert, rule.Evaluate(true, t.AddMinutes(5)));
        Assert.Equal(MetricAlertDecision.None, rule.Evaluate(true, t.AddMinutes(10)));
        Assert.Equal(MetricAlertDecision.Alert, rule.Evaluate(true, t.AddMinutes(35)));
        Assert.Equal(MetricAlertDecision.Recover, rule.Evaluate(false, t.AddMinutes(40)));
        Assert.Equal(MetricAlertDecision.None, rule.Evaluate(false, t.AddMinutes(45)));
        Assert.Equal(0, rule.ConsecutiveViolations);
        Assert.False(rule.IsAlerting);
    }
}
