/*
 * Scheduled jobs: CRUD with cron and executor checks, run now, run history, cron preview and
 * description, and a due job run by the worker.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Platform;

/// <summary>
/// Joining the shared collection puts this class on the single fixture host and database, and xUnit
/// runs the classes of one collection one after another rather than in parallel.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class SchedulerTests(RenraTiaTestFixture fixture)
{
    [Fact]
    public async Task A_job_runs_now_and_from_the_worker_and_both_runs_are_recorded()
    {
        var admin = await fixture.LoginAsync();
        var executors = await admin.GetJsonAsync("/api/app/scheduled-jobs/get-executors");
        Assert.Contains(executors.GetProperty("items").EnumerateArray(), e => e.GetProperty("key").GetString() == "demo-log");

        // The job asks for 20 retries, but the create response is expected to hold 10. The cron
        // "30 2 * * *" means minute 30 of hour 2, so the description reads as daily at 02:30.
        var job = await admin.PostJsonAsync("/api/app/scheduled-jobs/create",
            new { name = "心跳", jobKey = "demo-log", cronExpression = "30 2 * * *", isEnabled = true, maxRetryCount = 20 });
        var id = job.GetProperty("id").GetGuid();
        Assert.Equal(10, job.GetProperty("maxRetryCount").GetInt32());
        Assert.Equal("每天 02:30", job.GetProperty("cronDescription").GetString());

        var result = await admin.PostJsonAsync($"/api/app/scheduled-jobs/{id}/run-now");
        Assert.StartsWith("定时任务心跳", result.GetString());

        // Make the job due and let the worker tick.
        await fixture.WithUnitOfWorkAsync(async sp =>
        {
            var repository = sp.GetRequiredService<IRepository<ScheduledJob, Guid>>();
            var entity = await repository.GetAsync(id);
            // Setting the next run a minute into the past makes the job due. The fixture completes
            // this unit of work before the worker tick reads the job.
            entity.NextRunTime = DateTime.Now.AddMinutes(-1);
        });
        // The fixture turns background workers off, so the test runs one worker pass itself.
        await fixture.Services.GetRequiredService<ScheduledJobWorker>().DoWorkInScopeAsync();

        var runs = await admin.GetJsonAsync($"/api/app/scheduled-jobs/get-runs?jobId={id}");
        // One run comes from run-now and one from the worker tick, so there are two.
        Assert.Equal(2, runs.GetProperty("totalCount").GetInt32());
        var triggers = runs.GetProperty("items").EnumerateArray().Select(r => r.GetProperty("trigger").GetInt32()).OrderBy(t => t);
        // The triggers are sorted by their numeric value, so this order follows the enum values,
        // not the order in which the runs happened.
        Assert.Equal([(int)ScheduledJobRunTrigger.Scheduled, (int)ScheduledJobRunTrigger.Manual], triggers);

        var after = await admin.GetJsonAsync($"/api/app/scheduled-jobs/{id}/get");
        Assert.Equal(2, after.GetProperty("runCount").GetInt32());
        // After the scheduled run, the next run time is moved forward from the past value set
        // above.
        Assert.True(after.GetProperty("nextRunTime").GetDateTime() > DateTime.Now);
    }

    [Fact]
    public async Task Invalid_cron_and_unknown_executor_are_refused_and_preview_lists_next_times()
    {
        var admin = await fixture.LoginAsync();
        var bad = await admin.PostJsonAsync("/api/app/scheduled-jobs/create",
            new { name = "x", jobKey = "demo-log", cronExpression = "not a cron", isEnabled = true }, HttpStatusCode.Forbidden);
        Assert.Equal("RenraTia:InvalidCronExpression", bad.GetProperty("error").GetProperty("code").GetString());
        var unknown = await admin.PostJsonAsync("/api/app/scheduled-jobs/create",
            new { name = "x", jobKey = "no-such-job", cronExpression = "* * * * *", isEnabled = true }, HttpStatusCode.Forbidden);
        Assert.Equal("RenraTia:JobExecutorNotFound", unknown.GetProperty("error").GetProperty("code").GetString());

        // The expression is escaped because its slash and spaces go into the query string.
        var preview = await admin.PostJsonAsync("/api/app/scheduled-jobs/preview-cron?cronExpression=" + Uri.EscapeDataString("*/15 * * * *"));
        var times = preview.GetProperty("nextTimes").EnumerateArray().Select(t => t.GetDateTime()).ToList();
        Assert.Equal(5, times.Count);
        Assert.All(times, t => Assert.Equal(0, t.Minute % 15));
        Assert.Equal("每 15 分钟", preview.GetProperty("description").GetString());
    }

    [Fact]
    public void Cron_descriptions_recognize_common_shapes()
    {
        Assert.Equal(CronDescriptionKind.Weekly, CronDescription.Describe("0 8 * * 1").Kind);
        Assert.Equal(1, CronDescription.Describe("0 8 * * 1").Weekday);
        Assert.Equal(15, CronDescription.Describe("0 9 15 * *").DayOfMonth);
        // A day-of-month range such as 1-5 matches none of the named shapes, so it is described as
        // Custom.
        Assert.Equal(CronDescriptionKind.Custom, CronDescription.Describe("0 9 1-5 * *").Kind);
        // Minute 61 lies outside 0–59, so the parse fails and gives an error message.
        Assert.False(CronSchedule.TryParse("61 * * * *", out _, out var error));
        Assert.NotNull(error);
    }
}
