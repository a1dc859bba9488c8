/*
 * Content publishing: DTOs and the app service interface of publish batches and their per-tenant
 * results.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.MultiTenancy;

/// <summary>
/// Input of PublishAsync. ScopeType says which kind of scope the request names, and ScopeValue
/// carries the matching ids as one string that callers must split on commas.
/// </summary>
public class PublishContentInput
{
    public ContentPublishScopeType ScopeType { get; set; }
    /// <summary>Comma-separated ids of the textbooks or subjects.</summary>
    public string? ScopeValue { get; set; }
}

/// <summary>
/// Inherits Sorting, SkipCount and MaxResultCount from ABP's PagedAndSortedResultRequestDto, so one
/// object carries both the page window and the two optional filters below.
/// </summary>
public class GetContentPublishRecordsInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public ContentPublishStatus? Status { get; set; }
}

public class TenantContentPublishResultDto : EntityDto<Guid>
{
    public Guid RecordId { get; set; }
    public Guid TenantId { get; set; }
    /// <summary>
    /// null! only silences the nullable warning: the property still starts out null, so code that
    /// builds this DTO by hand must set it.
    /// </summary>
    public string TenantNameSnapshot { get; set; } = null!;
    public TenantPublishResultStatus Status { get; set; }
    public string? ErrorStep { get; set; }
    public string? ErrorMessage { get; set; }
    public long DurationMs { get; set; }
    public string? ContentVersion { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// One publish batch with its per-tenant outcomes. Total, Succeeded and Failed are plain settable
/// counts, and nothing in this type keeps them in step with Results.
/// </summary>
public class ContentPublishRecordDto : EntityDto<Guid>
{
    public string BatchNo { get; set; } = null!;
    public ContentPublishScopeType ScopeType { get; set; }
    public string? ScopeValue { get; set; }
    public ContentPublishStatus Status { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public int Total { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    /// <summary>
    /// The [] collection expressions start both arrays empty rather than null, so readers can
    /// enumerate them without a null check.
    /// </summary>
    public int[] AffectedTextbookIds { get; set; } = [];
    public int[] AffectedSubjectIds { get; set; } = [];
    /// <summary>
    /// Starts as an empty list. Entries use the same DTO that RetryAsync returns for a single
    /// tenant.
    /// </summary>
    public List<TenantContentPublishResultDto> Results { get; set; } = new();
}

public interface IContentPublishAppService : IApplicationService
{
    Task<ContentPublishRecordDto> PublishAsync(PublishContentInput input, CancellationToken cancellationToken = default);
    /// <summary>
    /// Needs both the batch id and the tenant id, and returns only that tenant's result rather than
    /// the whole record.
    /// </summary>
    Task<TenantContentPublishResultDto> RetryAsync(Guid recordId, Guid tenantId, CancellationToken cancellationToken = default);
    Task<PagedResultDto<ContentPublishRecordDto>> GetListAsync(GetContentPublishRecordsInput input, CancellationToken cancellationToken = default);
}
