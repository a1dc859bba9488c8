/*
 * An export job of the export center: queued by a user, picked up by ExportJobWorker and run by
 * the export runner.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Exporting;

public enum ExportJobStatus
{
    Pending = 0,
    Queued = 1,
    Running = 2,
    Succeeded = 3,
    Failed = 4
}

public class ExportJob : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual ExportJobStatus Status { get; protected set; }

    protected ExportJob()
    {
    }
}
