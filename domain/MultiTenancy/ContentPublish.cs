/*
 * Content publishing to tenant databases: a batch record (scope, counters, status) with one result
 * row per tenant and attempt, and the synchronizer that snapshots the catalogue and writes a
 * snapshot into one tenant's database.
 */
using RenraTia.TextbookInfo;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.MultiTenancy;

/// <summary>
/// This is what a batch covers. Textbooks and Subjects use ScopeValue to list the ids.
/// </summary>
public enum ContentPublishScopeType
{
    All = 0,
    Textbooks = 1,
    Subjects = 2
}

/// <summary>
/// Running is the only non-final state. The other four are set through MarkFinished.
/// </summary>
public enum ContentPublishStatus
{
    Running = 0,
    Succeeded = 1,
    PartiallySucceeded = 2,
    Failed = 3,
    /// <summary>未全覆盖: the batch stopped before every tenant was done.</summary>
    Incomplete = 4
}

/// <summary>
/// Pending lasts until the row is marked Skipped, Succeeded or Failed.
/// </summary>
public enum TenantPublishResultStatus
{
    Pending = 0,
    Succeeded = 1,
    Failed = 2,
    Skipped = 3
}

/// <summary>
/// One publish batch. It starts Running and ends through MarkFinished, or through MarkStale when it
/// has run too long.
/// </summary>
public class ContentPublishRecord : CreationAuditedAggregateRoot<Guid>
{
    /// <summary>
    /// This is the number of minutes a Running batch may last before IsStaleRunning reports it.
    /// </summary>
    public const int StaleAfterMinutes = 30;

    public virtual string BatchNo { get; protected set; } = null!;
    public virtual ContentPublishStatus Status { get; protected set; }
    public virtual DateTime StartedAt { get; protected set; }
    public virtual DateTime? FinishedAt { get; protected set; }
    public virtual ContentPublishScopeType ScopeType { get; protected set; }
    public virtual string? ScopeValue { get; protected set; }
    public virtual int Total { get; protected set; }
    public virtual int Succeeded { get; protected set; }
    public virtual int Failed { get; protected set; }
    /// <summary>
    /// These are the ids touched by the batch, copied into arrays when the batch is created.
    /// </summary>
    public virtual int[]? AffectedTextbookIds { get; protected set; }
    public virtual int[]? AffectedSubjectIds { get; protected set; }

    protected ContentPublishRecord()
    {
    }

    public ContentPublishRecord(Guid id, string batchNo, DateTime startedAt, ContentPublishScopeType scopeType, string? scopeValue,
        int total, IEnumerable<int> textbookIds, IEnumerable<int> subjectIds) : base(id)
    {
        BatchNo = batchNo;
        StartedAt = startedAt;
        ScopeType = scopeType;
        ScopeValue = scopeValue;
        Total = total;
        AffectedTextbookIds = textbookIds.ToArray();
        AffectedSubjectIds = subjectIds.ToArray();
        // Every new batch starts as Running. Its counters stay 0 except Total.
        Status = ContentPublishStatus.Running;
    }

    /// <summary>
    /// Example: a batch started at 10:00 is stale at 10:31 but not at exactly 10:30, because the
    /// comparison is strict. A finished batch is never stale.
    /// </summary>
    public bool IsStaleRunning(DateTime now) => Status == ContentPublishStatus.Running && StartedAt.AddMinutes(StaleAfterMinutes) < now;

    /// <summary>
    /// A stale batch ends as Incomplete, with FinishedAt set to the given time.
    /// </summary>
    public void MarkStale(DateTime now) => MarkFinished(ContentPublishStatus.Incomplete, now);

    /// <summary>
    /// The three counters are replaced, not added to, so the caller passes the running totals.
    /// </summary>
    public void UpdateCounters(int total, int succeeded, int failed)
    {
        Total = total;
        Succeeded = succeeded;
        Failed = failed;
    }

    /// <summary>Tenants skipped (no ready database) do not count against the batch.</summary>
    public ContentPublishStatus ResolveStatus()
        => Failed == 0 ? ContentPublishStatus.Succeeded
            : Succeeded == 0 ? ContentPublishStatus.Failed
            : ContentPublishStatus.PartiallySucceeded;

    /// <summary>
    /// The status is passed in, typically from ResolveStatus. Example: Failed 0 gives Succeeded
    /// even when Succeeded is also 0; Failed 2 with Succeeded 0 gives Failed; Failed 1 with
    /// Succeeded 2 gives PartiallySucceeded.
    /// </summary>
    public void MarkFinished(ContentPublishStatus status, DateTime finishedAt)
    {
        Status = status;
        FinishedAt = finishedAt;
    }
}

/// <summary>
/// This is one tenant's result within a batch, linked by RecordId. The tenant name is copied so the
/// row still reads right later.
/// </summary>
public class TenantContentPublishResult : CreationAuditedAggregateRoot<Guid>
{
    public virtual Guid RecordId { get; protected set; }
    public virtual Guid TenantId { get; protected set; }
    public virtual string TenantNameSnapshot { get; protected set; } = null!;
    public virtual TenantPublishResultStatus Status { get; protected set; }
    public virtual string? ErrorStep { get; protected set; }
    public virtual string? ErrorMessage { get; protected set; }
    public virtual long DurationMs { get; protected set; }
    public virtual string? ContentVersion { get; protected set; }

    protected TenantContentPublishResult()
    {
    }

    public TenantContentPublishResult(Guid id, Guid recordId, Guid tenantId, string tenantNameSnapshot) : base(id)
    {
        RecordId = recordId;
        TenantId = tenantId;
        TenantNameSnapshot = tenantNameSnapshot;
        Status = TenantPublishResultStatus.Pending;
    }

    /// <summary>
    /// The reason is stored as ErrorMessage, with no ErrorStep. Returning this lets the caller
    /// create and mark a row in one expression.
    /// </summary>
    public TenantContentPublishResult MarkSkipped(long durationMs, string reason)
    {
        Finish(TenantPublishResultStatus.Skipped, durationMs, null, reason);
        return this;
    }

    /// <summary>
    /// A success can still carry an error step and message. ContentVersion is written only here.
    /// </summary>
    public void MarkSucceeded(long durationMs, string? contentVersion, string? errorStep, string? errorMessage)
    {
        Finish(TenantPublishResultStatus.Succeeded, durationMs, errorStep, errorMessage);
        ContentVersion = contentVersion;
    }

    /// <summary>
    /// A failure always names the step it failed at.
    /// </summary>
    public void MarkFailed(long durationMs, string errorStep, string? errorMessage)
        => Finish(TenantPublishResultStatus.Failed, durationMs, errorStep, errorMessage);

    private void Finish(TenantPublishResultStatus status, long durationMs, string? errorStep, string? errorMessage)
    {
        Status = status;
        DurationMs = durationMs;
        ErrorStep = errorStep;
        ErrorMessage = errorMessage;
    }
}

/// <summary>The catalogue rows of one scope, taken once and written into each tenant's database.</summary>
public class TenantContentSnapshot
{
    public string Version { get; set; } = null!;
    public List<Subject> Subjects { get; set; } = new();
    public List<Textbook> Textbooks { get; set; } = new();
    /// <summary>
    /// This is built from Textbooks on each read, so it follows later changes to the list.
    /// </summary>
    public int[] TextbookIds => Textbooks.Select(x => x.Id).ToArray();
    public int[] SubjectIds => Subjects.Select(x => x.Id).ToArray();
}

public class TenantContentSyncResult
{
    public bool Success { get; set; }
    public long DurationMs { get; set; }
    public string? ContentVersion { get; set; }
    public string? ErrorStep { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// A snapshot is taken once per batch, then passed to SyncAsync for each tenant.
/// </summary>
public interface ITenantContentSynchronizer
{
    /// <summary>scopeValue: the comma-separated ids of the textbooks or subjects (not used for All).</summary>
    Task<TenantContentSnapshot> TakeSnapshotAsync(ContentPublishScopeType scopeType, string? scopeValue, CancellationToken cancellationToken = default);

    /// <summary>
    /// A failed sync is reported in the returned result's Success, ErrorStep and ErrorMessage.
    /// </summary>
    Task<TenantContentSyncResult> SyncAsync(Guid tenantId, TenantContentSnapshot snapshot, CancellationToken cancellationToken = default);
}
