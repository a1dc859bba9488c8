/*
 * An export job of the export center: queued by a user, picked up by ExportJobWorker and run by
 * the export runner; its file is kept for seven days, then removed by the cleanup job.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Exporting;

public enum ExportJobStatus
{
    Queued = 1,
    Running = 2,
    Succeeded = 3,
    Failed = 4,
    Expired = 5
}

public enum ExportFileFormat
{
    Csv = 0,
    Xlsx = 1,
    /// <summary>The Excel workbook, under the name report subscriptions use.</summary>
    Excel = Xlsx
}

public class ExportJob : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public const int FileRetentionDays = 7;

    public virtual Guid? TenantId { get; protected set; }
    public virtual string ProviderKey { get; protected set; } = null!;
    public virtual string ProviderName { get; protected set; } = null!;
    public virtual ExportFileFormat Format { get; protected set; }
    public virtual string? FilterText { get; protected set; }
    public virtual DateTime? StartTime { get; protected set; }
    public virtual DateTime? EndTime { get; protected set; }
    public virtual ExportJobStatus Status { get; protected set; }
    public virtual string? FileName { get; protected set; }
    public virtual string? ContentType { get; protected set; }
    public virtual string? BlobName { get; protected set; }
    public virtual long? FileSize { get; protected set; }
    public virtual int? RowCount { get; protected set; }
    public virtual string? ErrorMessage { get; protected set; }
    public virtual string? Note { get; protected set; }
    public virtual DateTime? StartedTime { get; protected set; }
    public virtual DateTime? CompletedTime { get; protected set; }
    public virtual DateTime? ExpiresAt { get; protected set; }

    public bool IsActive => Status is ExportJobStatus.Queued or ExportJobStatus.Running;
    public bool IsDownloadable => Status == ExportJobStatus.Succeeded && BlobName != null;

    protected ExportJob()
    {
    }

    public ExportJob(Guid id, Guid? tenantId, Guid? creatorId, string providerKey, string providerName, ExportFileFormat format,
        string? filterText, DateTime? startTime, DateTime? endTime) : base(id)
    {
        TenantId = tenantId;
        CreatorId = creatorId;
        ProviderKey = providerKey;
        ProviderName = providerName;
        Format = format;
        FilterText = filterText;
        StartTime = startTime;
        EndTime = endTime;
        Status = ExportJobStatus.Queued;
    }

    /// <summary>Claims a queued job for a run; false when it is no longer queued.</summary>
    public bool TryMarkRunning(DateTime now)
    {
        if (Status != ExportJobStatus.Queued)
        {
            return false;
        }
        Status = ExportJobStatus.Running;
        StartedTime = now;
        return true;
    }

    public void MarkSucceeded(string fileName, string contentType, string blobName, long fileSize, int rowCount, DateTime completedTime, string? note)
    {
        Status = ExportJobStatus.Succeeded;
        FileName = fileName;
        ContentType = contentType;
        BlobName = blobName;
        FileSize = fileSize;
        RowCount = rowCount;
        CompletedTime = completedTime;
        ExpiresAt = completedTime.AddDays(FileRetentionDays);
        Note = note;
        ErrorMessage = null;
    }

    public void MarkFailed(string error, DateTime now)
    {
        Status = ExportJobStatus.Failed;
        ErrorMessage = error;
        CompletedTime = now;
    }

    /// <summary>Puts a failed job back in the queue for another run.</summary>
    public void Requeue()
    {
        Status = ExportJobStatus.Queued;
        ErrorMessage = null;
        StartedTime = null;
        CompletedTime = null;
    }

    /// <summary>The file is past its retention and removed; the record stays.</summary>
    public void MarkExpired()
    {
        Status = ExportJobStatus.Expired;
        BlobName = null;
    }
}
