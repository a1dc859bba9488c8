/*
 * Queues, cancels and retries export jobs. A user may have at most three jobs queued or running at
 * once; a queued job belongs to the current user (the subscriber when a report subscription runs).
 */
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Users;

namespace RenraTia.Platform.Exporting;

public interface IExportJobManager
{
    Task<ExportJob> EnqueueAsync(ExportJobEnqueueInput input);
    Task<ExportJob> CancelAsync(Guid id);
    Task<ExportJob> RetryAsync(Guid id);
}

public class ExportJobEnqueueInput
{
    public string ProviderKey { get; set; } = null!;
    public string ProviderName { get; set; } = null!;
    public ExportFileFormat Format { get; set; }
    public string? FilterText { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
}

public class ExportJobManager : DomainService, IExportJobManager
{
    /// <summary>
    /// Only Queued and Running jobs count toward the limit; Succeeded, Failed and Expired jobs do
    /// not.
    /// </summary>
    public const int MaxActiveJobsPerUser = 3;

    private readonly IRepository<ExportJob, Guid> _jobRepository;
    private readonly ICurrentUser _currentUser;

    public ExportJobManager(IRepository<ExportJob, Guid> jobRepository, ICurrentUser currentUser)
    {
        _jobRepository = jobRepository;
        _currentUser = currentUser;
    }

    public virtual async Task<ExportJob> EnqueueAsync(ExportJobEnqueueInput input)
    {
        // A null user is allowed, and such jobs are counted against the other jobs that have no
        // creator.
        var creatorId = _currentUser.Id;
        // Throws before anything is created if the user already has three active jobs.
        await CheckQuotaAsync(creatorId);
        var job = new ExportJob(GuidGenerator.Create(), CurrentTenant.Id, creatorId, input.ProviderKey, input.ProviderName,
            input.Format, input.FilterText, input.StartTime, input.EndTime);
        // autoSave writes the row at once instead of at the end of the unit of work.
        return await _jobRepository.InsertAsync(job, autoSave: true);
    }

    public virtual async Task<ExportJob> CancelAsync(Guid id)
    {
        var job = await _jobRepository.GetAsync(id);
        // Only Queued or Running jobs can be cancelled; any other status is put into the error
        // data.
        if (!job.IsActive)
        {
            throw new BusinessException("RenraTia:020007").WithData("Status", job.Status.ToString());
        }
        // Cancellation has no status of its own: the job becomes Failed with a cancellation
        // message, so RetryAsync can later requeue it.
        job.MarkFailed("已取消", Clock.Now);
        return await _jobRepository.UpdateAsync(job, autoSave: true);
    }

    public virtual async Task<ExportJob> RetryAsync(Guid id)
    {
        var job = await _jobRepository.GetAsync(id);
        if (job.Status != ExportJobStatus.Failed)
        {
            throw new BusinessException("RenraTia:020007").WithData("Status", job.Status.ToString());
        }
        // The quota is checked against the job's creator, not the caller, so a retry uses up the
        // creator's allowance.
        await CheckQuotaAsync(job.CreatorId);
        // Requeue clears the error and both run times, so the job is Queued again and
        // TryMarkRunning can claim it.
        job.Requeue();
        return await _jobRepository.UpdateAsync(job, autoSave: true);
    }

    private async Task CheckQuotaAsync(Guid? creatorId)
    {
        var active = await _jobRepository.CountAsync(x => x.CreatorId == creatorId
            && (x.Status == ExportJobStatus.Queued || x.Status == ExportJobStatus.Running));
        if (active >= MaxActiveJobsPerUser)
        {
            throw new BusinessException("RenraTia:020004").WithData("MaxCount", MaxActiveJobsPerUser);
        }
    }
}
