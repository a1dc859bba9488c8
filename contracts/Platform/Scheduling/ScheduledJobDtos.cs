/*
 * DTOs and the app service interface of the scheduled-jobs page.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Platform;

/// <summary>
/// Filter of GetListAsync. SkipCount and MaxResultCount come from PagedResultRequestDto. FilterText
/// and IsEnabled are nullable, so a request can leave either unset.
/// </summary>
public class GetScheduledJobsInput : PagedResultRequestDto
{
    public string? FilterText { get; set; }
    public bool? IsEnabled { get; set; }
}

/// <summary>
/// Body shared by CreateAsync and UpdateAsync. ABP validates the data annotations before the
/// service method runs, so a Name, JobKey or CronExpression that is null, empty, whitespace-only or
/// longer than 128 characters is rejected.
/// </summary>
public class CreateUpdateScheduledJobDto
{
    [Required]
    [StringLength(128)]
    public string Name { get; set; } = null!;

    [Required]
    [StringLength(128)]
    public string JobKey { get; set; } = null!;

    [Required]
    [StringLength(128)]
    public string CronExpression { get; set; } = null!;

    /// <summary>
    /// Description may be null; a value only fails validation when it is longer than 512
    /// characters.
    /// </summary>
    [StringLength(512)]
    public string? Description { get; set; }

    /// <summary>
    /// A request that omits IsEnabled keeps this initializer, so the job starts enabled unless the
    /// client sends false.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// A request that omits MaxRetryCount gets 0; there is no range attribute on this property.
    /// </summary>
    public int MaxRetryCount { get; set; }
}

public class ScheduledJobDto : EntityDto<Guid>
{
    public string Name { get; set; } = null!;
    public string JobKey { get; set; } = null!;
    public string CronExpression { get; set; } = null!;
    public string CronDescription { get; set; } = null!;
    public string? Description { get; set; }
    public bool IsEnabled { get; set; }
    public DateTime? LastRunTime { get; set; }
    public DateTime? NextRunTime { get; set; }
    public long RunCount { get; set; }
    public string? LastResult { get; set; }
    public bool LastRunFailed { get; set; }
    public int MaxRetryCount { get; set; }
    public int RetryCount { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Filter of GetRunsAsync. JobId and OnlyFailed are nullable, so a request can leave either unset,
/// and paging comes from PagedResultRequestDto.
/// </summary>
public class GetScheduledJobRunsInput : PagedResultRequestDto
{
    public Guid? JobId { get; set; }
    public bool? OnlyFailed { get; set; }
}

public class ScheduledJobRunDto : EntityDto<Guid>
{
    public Guid JobId { get; set; }
    public string JobKey { get; set; } = null!;
    public string JobName { get; set; } = null!;
    public ScheduledJobRunTrigger Trigger { get; set; }
    public int Attempt { get; set; }
    public bool Success { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public long DurationMs { get; set; }
    public string? Result { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Result of PreviewCronAsync. Error and Description are nullable strings, and NextTimes starts as
/// an empty list rather than null, so a client can iterate it even when nothing is added.
/// </summary>
public class CronPreviewDto
{
    public string? Error { get; set; }
    public string? Description { get; set; }
    public List<DateTime> NextTimes { get; set; } = [];
}

/// <summary>
/// One item of the list that GetExecutorsAsync returns.
/// </summary>
public class ScheduledJobExecutorDto
{
    public string Key { get; set; } = null!;
    public string DisplayName { get; set; } = null!;
    public string Description { get; set; } = null!;
}

/// <summary>
/// Paged lists come back as PagedResultDto, which has Items and TotalCount. GetExecutorsAsync
/// returns a ListResultDto, which has only Items. RunNowAsync returns a nullable string.
/// </summary>
public interface IScheduledJobsAppService : IApplicationService
{
    Task<PagedResultDto<ScheduledJobDto>> GetListAsync(GetScheduledJobsInput input);
    Task<ScheduledJobDto> GetAsync(Guid id);
    Task<ScheduledJobDto> CreateAsync(CreateUpdateScheduledJobDto input);
    Task<ScheduledJobDto> UpdateAsync(Guid id, CreateUpdateScheduledJobDto input);
    Task DeleteAsync(Guid id);
    Task<string?> RunNowAsync(Guid id);
    Task<PagedResultDto<ScheduledJobRunDto>> GetRunsAsync(GetScheduledJobRunsInput input);
    Task<CronPreviewDto> PreviewCronAsync(string cronExpression);
    Task<ListResultDto<ScheduledJobExecutorDto>> GetExecutorsAsync();
}
