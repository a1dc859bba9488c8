/*
 * Serves the admin screens for cron jobs: it lists and pages jobs and their run history, creates
 * and updates jobs, deletes them, runs them on demand and previews cron expressions. Create and
 * update check the cron expression and the executor key before anything is saved, and they compute
 * NextRunTime from Clock.Now. A manual run takes the same per-JobKey distributed lock name as
 * ScheduledJobWorker, so it cannot overlap a scheduled run of that key. Cron text is localized
 * through DescribeCron, which both ToDto and the preview use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Platform;

/// <summary>
/// Every method needs this base permission, and each mutating method adds its own stricter
/// permission on top.
/// </summary>
[Authorize("RenraTia.ScheduledJobs")]
public class ScheduledJobsAppService : RenraTiaAppService, IScheduledJobsAppService
{
    private readonly IRepository<ScheduledJob, Guid> _jobRepository;
    private readonly IRepository<ScheduledJobRun, Guid> _runRepository;
    /// <summary>
    /// Executors are matched by Key with FirstOrDefault, so when two share a key the first
    /// registered one wins.
    /// </summary>
    private readonly IEnumerable<IScheduledJobExecutor> _executors;
    private readonly IAbpDistributedLock _distributedLock;
    private readonly IScheduledJobRunner _runner;
    private readonly IStringLocalizer<RenraTia.Localization.RenraTiaResource> _localizer;

    public ScheduledJobsAppService(
        IRepository<ScheduledJob, Guid> jobRepository,
        IRepository<ScheduledJobRun, Guid> runRepository,
        IEnumerable<IScheduledJobExecutor> executors,
        IAbpDistributedLock distributedLock,
        IScheduledJobRunner runner,
        IStringLocalizer<RenraTia.Localization.RenraTiaResource> localizer)
    {
        _jobRepository = jobRepository;
        _runRepository = runRepository;
        _executors = executors;
        _distributedLock = distributedLock;
        _runner = runner;
        _localizer = localizer;
    }

    public virtual async Task<PagedResultDto<ScheduledJobDto>> GetListAsync(GetScheduledJobsInput input)
    {
        var query = await _jobRepository.GetQueryableAsync();
        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var filter = input.FilterText;
            // Substring match on either Name or JobKey.
            query = query.Where(x => x.Name.Contains(filter) || x.JobKey.Contains(filter));
        }
        if (input.IsEnabled.HasValue)
        {
            query = query.Where(x => x.IsEnabled == input.IsEnabled.Value);
        }

        // The count is taken before paging, so totalCount covers every matching job and not just
        // the returned page.
        var totalCount = await AsyncExecuter.CountAsync(query);
        // Ordering by Name gives Skip/Take a defined order to page over.
        var list = await AsyncExecuter.ToListAsync(query.OrderBy(x => x.Name).Skip(input.SkipCount).Take(input.MaxResultCount));
        return new PagedResultDto<ScheduledJobDto>(totalCount, list.Select(ToDto).ToList());
    }

    public virtual async Task<ScheduledJobDto> GetAsync(Guid id)
    {
        var job = await _jobRepository.GetAsync(id);
        return ToDto(job);
    }

    [Authorize("RenraTia.ScheduledJobs.Create")]
    public virtual async Task<ScheduledJobDto> CreateAsync(CreateUpdateScheduledJobDto input)
    {
        // Both checks throw BusinessException before the repository is touched, so an invalid
        // input saves nothing.
        ValidateCron(input.CronExpression);
        EnsureExecutorExists(input.JobKey);

        // MaxRetryCount is clamped to 0..10, so 15 is stored as 10 and -1 as 0.
        var job = new ScheduledJob(
            GuidGenerator.Create(),
            input.Name,
            input.JobKey,
            input.CronExpression,
            input.Description,
            input.IsEnabled)
        {
            MaxRetryCount = Math.Clamp(input.MaxRetryCount, 0, 10)
        };

        // NextRunTime is set here even when the job is created disabled, but the worker only loads
        // enabled jobs.
        job.NextRunTime = CronSchedule.TryParse(job.CronExpression, out var schedule, out _)
            ? schedule!.GetNextOccurrence(Clock.Now)
            : null;

        await _jobRepository.InsertAsync(job);
        return ToDto(job);
    }

    [Authorize("RenraTia.ScheduledJobs.Edit")]
    public virtual async Task<ScheduledJobDto> UpdateAsync(Guid id, CreateUpdateScheduledJobDto input)
    {
        ValidateCron(input.CronExpression);
        EnsureExecutorExists(input.JobKey);

        var job = await _jobRepository.GetAsync(id);
        job.Name = input.Name;
        job.JobKey = input.JobKey;
        job.CronExpression = input.CronExpression;
        job.Description = input.Description;
        job.IsEnabled = input.IsEnabled;
        job.MaxRetryCount = Math.Clamp(input.MaxRetryCount, 0, 10);
        // Disabling clears NextRunTime. After re-enabling, the worker sees null, computes the next
        // occurrence and waits for it rather than running at once. Editing an enabled job
        // recomputes from now, which replaces any pending run time.
        job.NextRunTime = !input.IsEnabled
            ? null
            : (CronSchedule.TryParse(input.CronExpression, out var schedule, out _)
                ? schedule!.GetNextOccurrence(Clock.Now)
                : null);

        await _jobRepository.UpdateAsync(job);
        return ToDto(job);
    }

    [Authorize("RenraTia.ScheduledJobs.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        // Only the job row is deleted. ScheduledJobRun rows keep their JobId.
        await _jobRepository.DeleteAsync(id);
    }

    [Authorize("RenraTia.ScheduledJobs.Run")]
    public virtual async Task<string?> RunNowAsync(Guid id)
    {
        var job = await _jobRepository.GetAsync(id);
        // The executor lookup comes before the lock, so a missing executor fails with
        // JobExecutorNotFound without contending for the lock.
        var executor = _executors.FirstOrDefault(x => x.Key == job.JobKey)
                       ?? throw new BusinessException("RenraTia:JobExecutorNotFound").WithData("JobKey", job.JobKey);

        // The lock is keyed on JobKey, not the job Id, so jobs sharing a key also exclude each
        // other. This call waits up to 2 seconds, while the worker does not wait. The await using
        // holds the lock until execution and recording finish.
        await using var lockHandle = await _distributedLock.TryAcquireAsync(
            ScheduledJobWorker.GetJobLockKey(job.JobKey), TimeSpan.FromSeconds(2));

        // A null handle means another run of this key holds the lock.
        if (lockHandle is null)
        {
            throw new BusinessException("RenraTia:ScheduledJob:JobIsRunning").WithData("Name", job.Name);
        }

        var execution = await _runner.ExecuteAsync(executor);
        // Passes attempt 1 and allowRetry: false, where the worker passes RetryCount + 1 and true.
        // Recording happens before the success check, so failed manual runs still appear in
        // history.
        await _runner.RecordAsync(job, execution, ScheduledJobRunTrigger.Manual, attempt: 1, allowRetry: false);

        if (!execution.Success)
        {
            // The failure reaches the caller only after it has been recorded.
            throw new BusinessException("RenraTia:ScheduledJob:RunFailed").WithData("Error", execution.Error);
        }

        return execution.Result;
    }

    public virtual async Task<PagedResultDto<ScheduledJobRunDto>> GetRunsAsync(GetScheduledJobRunsInput input)
    {
        var query = await _runRepository.GetQueryableAsync();
        if (input.JobId.HasValue)
        {
            query = query.Where(x => x.JobId == input.JobId.Value);
        }
        // OnlyFailed is nullable, and only true filters. False and null both return every run.
        if (input.OnlyFailed == true)
        {
            query = query.Where(x => !x.Success);
        }

        var totalCount = await AsyncExecuter.CountAsync(query);
        // Newest runs come first.
        var list = await AsyncExecuter.ToListAsync(query.OrderByDescending(x => x.StartTime).Skip(input.SkipCount).Take(input.MaxResultCount));
        return new PagedResultDto<ScheduledJobRunDto>(totalCount, list.Select(x => new ScheduledJobRunDto
        {
            Id = x.Id,
            JobId = x.JobId,
            JobKey = x.JobKey,
            JobName = x.JobName,
            Trigger = x.Trigger,
            Attempt = x.Attempt,
            Success = x.Success,
            StartTime = x.StartTime,
            EndTime = x.EndTime,
            DurationMs = x.DurationMs,
            Result = x.Result,
            Error = x.Error
        }).ToList());
    }

    /// <summary>
    /// Unlike ValidateCron, an unparsable expression does not throw. It returns a DTO with only
    /// Error set, using the parser's message or the localized fallback.
    /// </summary>
    public virtual Task<CronPreviewDto> PreviewCronAsync(string cronExpression)
    {
        var result = new CronPreviewDto();
        if (!CronSchedule.TryParse(cronExpression, out var schedule, out var error))
        {
            result.Error = error ?? _localizer["Cron:InvalidExpression"];
            return Task.FromResult(result);
        }

        result.Description = DescribeCron(cronExpression);

        // Each search starts from the previous occurrence, giving at most five times. The loop
        // stops early when the schedule returns null.
        var cursor = Clock.Now;
        for (var i = 0; i < 5; i++)
        {
            var next = schedule!.GetNextOccurrence(cursor);
            if (next is null)
            {
                break;
            }
            result.NextTimes.Add(next.Value);
            cursor = next.Value;
        }

        return Task.FromResult(result);
    }

    /// <summary>Cron 的本地化描述（管理页与预览共用）。</summary>
    private string DescribeCron(string cron)
    {
        // Kinds without a case fall back to Cron:Custom. For Weekly, a missing Weekday uses the
        // default value of its type in the resource key.
        var d = CronDescription.Describe(cron);
        return d.Kind switch
        {
            CronDescriptionKind.EveryMinute => _localizer["Cron:EveryMinute"],
            CronDescriptionKind.EveryNMinutes => _localizer["Cron:EveryNMinutes", d.Number],
            CronDescriptionKind.Daily => _localizer["Cron:DailyAt", d.TimeText!],
            CronDescriptionKind.Weekly => _localizer["Cron:WeeklyAt", _localizer[$"Cron:Weekday.{d.Weekday.GetValueOrDefault()}"], d.TimeText!],
            CronDescriptionKind.Monthly => _localizer["Cron:MonthlyAt", d.DayOfMonth, d.TimeText!],
            _ => _localizer["Cron:Custom"]
        };
    }

    public virtual Task<ListResultDto<ScheduledJobExecutorDto>> GetExecutorsAsync()
    {
        // Sorted by Key for display only. Lookups elsewhere use registration order.
        var items = _executors
            .Select(x => new ScheduledJobExecutorDto
            {
                Key = x.Key,
                DisplayName = x.DisplayName,
                Description = x.Description
            })
            .OrderBy(x => x.Key)
            .ToList();
        return Task.FromResult(new ListResultDto<ScheduledJobExecutorDto>(items));
    }

    private static void ValidateCron(string cron)
    {
        if (!CronSchedule.TryParse(cron, out _, out var error))
        {
            // A null parser error becomes an empty string in the exception data.
            throw new BusinessException("RenraTia:InvalidCronExpression").WithData("Error", error ?? string.Empty);
        }
    }

    private void EnsureExecutorExists(string jobKey)
    {
        var exists = _executors.Any(x => x.Key == jobKey);
        if (!exists)
        {
            throw new BusinessException("RenraTia:JobExecutorNotFound").WithData("JobKey", jobKey);
        }
    }

    /// <summary>
    /// DescribeCron runs for every job, so each listed row is localized.
    /// </summary>
    private ScheduledJobDto ToDto(ScheduledJob job) =>
        new()
        {
            Id = job.Id,
            Name = job.Name,
            JobKey = job.JobKey,
            CronExpression = job.CronExpression,
            CronDescription = DescribeCron(job.CronExpression),
            Description = job.Description,
            IsEnabled = job.IsEnabled,
            LastRunTime = job.LastRunTime,
            NextRunTime = job.NextRunTime,
            RunCount = job.RunCount,
            LastResult = job.LastResult,
            LastRunFailed = job.LastRunFailed,
            MaxRetryCount = job.MaxRetryCount,
            RetryCount = job.RetryCount,
            CreationTime = job.CreationTime
        };
}
