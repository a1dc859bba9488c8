/*
 * An enrollment order placed for a student.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

public class EnrollmentOrder : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid StudentId { get; protected set; }

    protected EnrollmentOrder()
    {
    }
}
