/*
 * DTOs and the app service interface of the export center.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace RenraTia.Platform.Exporting;

/// <summary>
/// Jobs start with CreateAsync using a provider key. CancelAsync and RetryAsync return the updated
/// job, and GetDownloadAsync returns the file as IRemoteStreamContent.
/// </summary>
public interface IExportAppService : IApplicationService
{
    Task<List<ExportProviderDto>> GetProvidersAsync();
    Task<PagedResultDto<ExportJobDto>> GetListAsync(GetExportJobsInput input);
    Task<ExportJobDto> GetAsync(Guid id);
    Task<ExportJobDto> CreateAsync(CreateExportJobInput input);
    Task<ExportJobDto> CancelAsync(Guid id);
    Task<ExportJobDto> RetryAsync(Guid id);
    Task DeleteAsync(Guid id);
    Task<IRemoteStreamContent> GetDownloadAsync(Guid id);
    Task<ExportSummaryDto> GetSummaryAsync();
}

public class ExportProviderDto
{
    public string Key { get; set; } = null!;
    public string DisplayName { get; set; } = null!;
    public string Description { get; set; } = null!;
    /// <summary>
    /// These two flags sit alongside the optional date range and FilterText of
    /// CreateExportJobInput. FilterPlaceholder is nullable.
    /// </summary>
    public bool SupportsDateRange { get; set; }
    public bool SupportsFilter { get; set; }
    public string? FilterPlaceholder { get; set; }
}

/// <summary>
/// Paging comes from PagedResultRequestDto, and all three filters are nullable.
/// </summary>
public class GetExportJobsInput : PagedResultRequestDto
{
    public string? FilterText { get; set; }
    public ExportJobStatus? Status { get; set; }
    public string? ProviderKey { get; set; }
}

/// <summary>
/// ProviderKey is the only non-null input. The filter text and both ends of the time range are
/// nullable.
/// </summary>
public class CreateExportJobInput
{
    public string ProviderKey { get; set; } = null!;
    public ExportFileFormat Format { get; set; }
    public string? FilterText { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
}

public class ExportSummaryDto
{
    public int TotalCount { get; set; }
    public int ActiveCount { get; set; }
    public int SucceededCount { get; set; }
    public int FailedCount { get; set; }
    /// <summary>
    /// RemainingQuota is a plain int reported next to the job counts.
    /// </summary>
    public int RemainingQuota { get; set; }
}

/// <summary>
/// Keyed by a Guid through EntityDto. Under the platform's multi-tenancy, a null TenantId belongs
/// to the host.
/// </summary>
public class ExportJobDto : EntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public string ProviderKey { get; set; } = null!;
    public string ProviderName { get; set; } = null!;
    public ExportFileFormat Format { get; set; }
    public string? FilterText { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public ExportJobStatus Status { get; set; }
    public string? FileName { get; set; }
    public string? ContentType { get; set; }
    public long? FileSize { get; set; }
    public int? RowCount { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Note { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime? StartedTime { get; set; }
    public DateTime? CompletedTime { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public Guid? CreatorId { get; set; }
    public string? CreatorUserName { get; set; }
    /// <summary>
    /// CanDownload and CanCancel come with each job, next to Status and ExpiresAt.
    /// </summary>
    public bool CanDownload { get; set; }
    public bool CanCancel { get; set; }
}
