/*
 * Application service behind the export center: it lists the export providers the caller may use,
 * queues, cancels, retries and deletes export jobs, and streams finished files back. Every
 * job-level call first loads the job through GetOwnedJobAsync, so a caller without the manage
 * permission can only act on jobs they created, while listing and summary put the same creator
 * filter on the query instead. Queuing, cancelling and retrying go to the job manager, and stored
 * files are reached through the file store by the job's BlobName. Each returned DTO is built by
 * ToDto, with creator names fetched in one batch by ResolveCreatorNamesAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Exporting;

/// <summary>
/// The policy on the class applies to every public method, so even listing providers needs the
/// export center permission.
/// </summary>
[Authorize("RenraTia.ExportCenter")]
public class ExportAppService : RenraTiaAppService, IExportAppService
{
    private readonly IRepository<ExportJob, Guid> _jobRepository;
    /// <summary>
    /// Holds every registered export provider; the public methods filter this set per caller rather
    /// than relying on registration.
    /// </summary>
    private readonly IEnumerable<IExportProvider> _providers;
    private readonly IExportJobManager _jobManager;
    private readonly IExportFileStore _fileStore;
    private readonly IRepository<IdentityUser, Guid> _userRepository;
    /// <summary>
    /// Runs the built IQueryable counts and lists asynchronously, so the filters are composed in
    /// the query before anything is loaded.
    /// </summary>
    private readonly IAsyncQueryableExecuter _asyncExecuter;

    public ExportAppService(
        IRepository<ExportJob, Guid> jobRepository,
        IEnumerable<IExportProvider> providers,
        IExportJobManager jobManager,
        IExportFileStore fileStore,
        IRepository<IdentityUser, Guid> userRepository,
        IAsyncQueryableExecuter asyncExecuter
        )
    {
        _jobRepository = jobRepository;
        _providers = providers;
        _jobManager = jobManager;
        _fileStore = fileStore;
        _userRepository = userRepository;
        _asyncExecuter = asyncExecuter;
    }

    public virtual async Task<List<ExportProviderDto>> GetProvidersAsync()
    {
        // A null tenant id means the caller is on the host side; any tenant id means the tenant
        // side.
        var side = CurrentTenant.Id == null ? MultiTenancySides.Host : MultiTenancySides.Tenant;
        var result = new List<ExportProviderDto>();

        // Side is tested as flags: a provider marked for both host and tenant passes for either
        // caller, one marked only Host is hidden from tenants. Providers derived from
        // ExportProviderBase with Enabled false are skipped; other implementations always pass
        // this check.
        foreach (var provider in _providers.Where(x => (x.Descriptor.Side & side) == side && x is not ExportProviderBase { Enabled: false }))
        {
            if (await CanUseAsync(provider))
            {
                result.Add(new ExportProviderDto
                {
                    Key = provider.Descriptor.Key,
                    DisplayName = provider.Descriptor.DisplayName,
                    Description = provider.Descriptor.Description,
                    SupportsDateRange = provider.Descriptor.SupportsDateRange,
                    SupportsFilter = provider.Descriptor.SupportsFilter,
                    FilterPlaceholder = provider.Descriptor.FilterPlaceholder
                });
            }
        }

        // Ordinal ordering is case-sensitive, so "Zebra" sorts before "apple".
        return result.OrderBy(x => x.DisplayName, StringComparer.Ordinal).ToList();
    }

    public virtual async Task<PagedResultDto<ExportJobDto>> GetListAsync(GetExportJobsInput input)
    {
        // Callers with the manage permission see all jobs; everyone else is limited to jobs whose
        // CreatorId is their own.
        var canManageAll = await AuthorizationService.IsGrantedAsync("RenraTia.ExportCenter.Manage");
        var currentUserId = CurrentUser.Id;

        var query = await _jobRepository.GetQueryableAsync();
        if (!canManageAll)
        {
            query = query.Where(x => x.CreatorId == currentUserId);
        }

        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var filter = input.FilterText;
            // The filter text is a substring match on either the stored provider display name or
            // the file name.
            query = query.Where(x => x.ProviderName.Contains(filter) || x.FileName.Contains(filter));
        }
        if (input.Status.HasValue)
        {
            query = query.Where(x => x.Status == input.Status.Value);
        }
        if (!input.ProviderKey.IsNullOrWhiteSpace())
        {
            query = query.Where(x => x.ProviderKey == input.ProviderKey);
        }

        // Counting before Skip and Take makes the total reflect every match, not just the returned
        // page.
        var totalCount = await _asyncExecuter.CountAsync(query);
        // Newest jobs come first, then the page window is applied; SkipCount 20 with
        // MaxResultCount 10 returns the 21st to 30th newest.
        var items = await _asyncExecuter.ToListAsync(
            query.OrderByDescending(x => x.CreationTime)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount));

        // Creator names for the whole page are resolved in one user query instead of one per job.
        var creatorNames = await ResolveCreatorNamesAsync(items.Select(x => x.CreatorId));
        return new PagedResultDto<ExportJobDto>(totalCount, items.Select(x => ToDto(x, creatorNames)).ToList());
    }

    public virtual async Task<ExportJobDto> GetAsync(Guid id)
    {
        var job = await GetOwnedJobAsync(id);
        var creatorNames = await ResolveCreatorNamesAsync(new[] { job.CreatorId });
        return ToDto(job, creatorNames);
    }

    public virtual async Task<ExportJobDto> CreateAsync(CreateExportJobInput input)
    {
        // Lookup uses the provider's Key, and the first registered provider wins if several share
        // a key.
        var provider = _providers.FirstOrDefault(x => x.Key == input.ProviderKey);
        if (provider == null)
        {
            throw new BusinessException("RenraTia:020003")
                .WithData("ProviderKey", input.ProviderKey);
        }

        var side = CurrentTenant.Id == null ? MultiTenancySides.Host : MultiTenancySides.Tenant;
        // Repeats the side, enabled and permission checks from GetProvidersAsync, since a caller
        // can send any key directly.
        if ((provider.Descriptor.Side & side) != side || provider is ExportProviderBase { Enabled: false } || !await CanUseAsync(provider))
        {
            throw new BusinessException("RenraTia:020006")
                .WithData("ProviderKey", provider.Key);
        }

        // Only checked when both bounds are given; equal start and end times are accepted.
        if (input.StartTime != null && input.EndTime != null && input.StartTime > input.EndTime)
        {
            throw new BusinessException("RenraTia:010001")
                .WithData("Reason", "StartTime > EndTime");
        }

        // ProviderName is copied from the display name at queue time, so the job keeps the name it
        // was created under.
        var job = await _jobManager.EnqueueAsync(new ExportJobEnqueueInput
        {
            ProviderKey = provider.Key,
            ProviderName = provider.Descriptor.DisplayName,
            Format = input.Format,
            FilterText = input.FilterText,
            StartTime = input.StartTime,
            EndTime = input.EndTime
        });

        var creatorNames = await ResolveCreatorNamesAsync(new[] { job.CreatorId });
        return ToDto(job, creatorNames);
    }

    public virtual async Task<ExportJobDto> CancelAsync(Guid id)
    {
        // The loaded job is discarded; the call only enforces ownership before the job manager
        // acts on the id.
        await GetOwnedJobAsync(id);
        var job = await _jobManager.CancelAsync(id);
        var creatorNames = await ResolveCreatorNamesAsync(new[] { job.CreatorId });
        return ToDto(job, creatorNames);
    }

    public virtual async Task<ExportJobDto> RetryAsync(Guid id)
    {
        await GetOwnedJobAsync(id);
        var job = await _jobManager.RetryAsync(id);
        var creatorNames = await ResolveCreatorNamesAsync(new[] { job.CreatorId });
        return ToDto(job, creatorNames);
    }

    public virtual async Task DeleteAsync(Guid id)
    {
        var job = await GetOwnedJobAsync(id);
        // Queued or running jobs cannot be deleted; they must leave the active state first.
        if (job.IsActive)
        {
            throw new BusinessException("RenraTia:020001");
        }

        // The stored file goes before the job row, and a missing or never-written blob is
        // tolerated so the row can still be removed.
        if (!string.IsNullOrEmpty(job.BlobName)
            && await _fileStore.ExistsAsync(job.BlobName))
        {
            await _fileStore.DeleteAsync(job.BlobName);
        }

        await _jobRepository.DeleteAsync(job, autoSave: true);
    }

    public virtual async Task<IRemoteStreamContent> GetDownloadAsync(Guid id)
    {
        var job = await GetOwnedJobAsync(id);
        // A job that is not downloadable, has no blob name, or whose blob has vanished from the
        // store all raise the same error.
        if (!job.IsDownloadable || string.IsNullOrEmpty(job.BlobName))
        {
            throw new BusinessException("RenraTia:020005");
        }

        if (!await _fileStore.ExistsAsync(job.BlobName))
        {
            throw new BusinessException("RenraTia:020005");
        }

        var stream = await _fileStore.GetAsync(job.BlobName);
        // Without a stored file name one is built from the key and format, e.g. key "users" with
        // Csv gives "users.csv".
        var fileName = job.FileName ?? (job.ProviderKey + GetExtension(job));
        return new RemoteStreamContent(stream, fileName, job.ContentType ?? "application/octet-stream");
    }

    public virtual async Task<ExportSummaryDto> GetSummaryAsync()
    {
        // Uses the same creator scoping as GetListAsync, so managers get counts across all jobs.
        var canManageAll = await AuthorizationService.IsGrantedAsync("RenraTia.ExportCenter.Manage");
        var currentUserId = CurrentUser.Id;

        var query = await _jobRepository.GetQueryableAsync();
        if (!canManageAll)
        {
            query = query.Where(x => x.CreatorId == currentUserId);
        }

        // Each figure is its own count query over the scoped jobs; active means Queued or Running.
        var total = await _asyncExecuter.CountAsync(query);
        var active = await _asyncExecuter.CountAsync(query.Where(x => x.Status == ExportJobStatus.Queued || x.Status == ExportJobStatus.Running));
        var succeeded = await _asyncExecuter.CountAsync(query.Where(x => x.Status == ExportJobStatus.Succeeded));
        var failed = await _asyncExecuter.CountAsync(query.Where(x => x.Status == ExportJobStatus.Failed));

        // RemainingQuota is 3 minus the active count, floored at zero: 1 active gives 2, 4 active
        // gives 0.
        return new ExportSummaryDto
        {
            TotalCount = total,
            ActiveCount = active,
            SucceededCount = succeeded,
            FailedCount = failed,
            RemainingQuota = Math.Max(0, ExportJobManager.MaxActiveJobsPerUser - active)
        };
    }

    /// <summary>
    /// A provider with no required permission is open to every caller who reaches the service.
    /// </summary>
    private async Task<bool> CanUseAsync(IExportProvider provider)
    {
        var required = provider.Descriptor.RequiredPermission;
        return required.IsNullOrWhiteSpace() || await AuthorizationService.IsGrantedAsync(required);
    }

    /// <summary>
    /// The repository's GetAsync throws when the id does not exist; managers bypass the creator
    /// check, everyone else gets an error for jobs they did not create.
    /// </summary>
    private async Task<ExportJob> GetOwnedJobAsync(Guid id)
    {
        var job = await _jobRepository.GetAsync(id);
        var isManager = await AuthorizationService.IsGrantedAsync("RenraTia.ExportCenter.Manage");
        if (!isManager && job.CreatorId != CurrentUser.Id)
        {
            throw new BusinessException("RenraTia:020002");
        }

        return job;
    }

    /// <summary>
    /// Null and repeated ids are dropped before one query; a user with a blank UserName falls back
    /// to Email, then to the id text. Ids with no matching user are simply absent, which ToDto
    /// turns into a null name.
    /// </summary>
    private async Task<Dictionary<Guid, string>> ResolveCreatorNamesAsync(IEnumerable<Guid?> creatorIds)
    {
        var ids = creatorIds.Where(x => x.HasValue).Select(x => x.Value).Distinct().ToList();
        var result = new Dictionary<Guid, string>();
        if (ids.Count == 0)
        {
            return result;
        }
        var users = await _userRepository.GetListAsync(x => ids.Contains(x.Id));
        foreach (var user in users)
        {
            result[user.Id] = string.IsNullOrWhiteSpace(user.UserName)
                ? (user.Email ?? user.Id.ToString())
                : user.UserName;
        }
        return result;
    }

    /// <summary>
    /// Every format other than Csv maps to ".xlsx".
    /// </summary>
    private static string GetExtension(ExportJob job)
    {
        return job.Format == ExportFileFormat.Csv ? ".csv" : ".xlsx";
    }

    /// <summary>
    /// CanDownload and CanCancel come straight from the job's IsDownloadable and IsActive, so the
    /// client's buttons follow the same rules the service enforces.
    /// </summary>
    private ExportJobDto ToDto(ExportJob job, IReadOnlyDictionary<Guid, string> creatorNames)
    {
        return new ExportJobDto
        {
            Id = job.Id,
            TenantId = job.TenantId,
            ProviderKey = job.ProviderKey,
            ProviderName = job.ProviderName,
            Format = job.Format,
            FilterText = job.FilterText,
            StartTime = job.StartTime,
            EndTime = job.EndTime,
            Status = job.Status,
            FileName = job.FileName,
            ContentType = job.ContentType,
            FileSize = job.FileSize,
            RowCount = job.RowCount,
            ErrorMessage = job.ErrorMessage,
            Note = job.Note,
            CreationTime = job.CreationTime,
            StartedTime = job.StartedTime,
            CompletedTime = job.CompletedTime,
            ExpiresAt = job.ExpiresAt,
            CreatorId = job.CreatorId,
            CreatorUserName = job.CreatorId != null && creatorNames.TryGetValue(job.CreatorId.Value, out var name) ? name : null,
            CanDownload = job.IsDownloadable,
            CanCancel = job.IsActive
        };
    }
}
