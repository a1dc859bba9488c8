/*
 * A school term: upcoming, then active, then archived (read-only).
 */
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// The Status value decides what may still change. Once the term is archived, Update and Activate
/// throw.
/// </summary>
public class Term : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string Name { get; protected set; } = null!;
    public virtual DateTime StartDate { get; protected set; }
    public virtual DateTime EndDate { get; protected set; }
    public virtual TermStatus Status { get; protected set; }
    public virtual string? Description { get; protected set; }

    protected Term()
    {
    }

    public Term(Guid id, Guid? tenantId, string name, DateTime startDate, DateTime endDate, string? description) : base(id)
    {
        TenantId = tenantId;
        // Status is set to Upcoming before Update runs, so the EnsureNotArchived check inside
        // Update always passes during construction.
        Status = TermStatus.Upcoming;
        Update(name, startDate, endDate, description);
    }

    public virtual void Update(string name, DateTime startDate, DateTime endDate, string? description)
    {
        EnsureNotArchived();
        // This throws if the name is null, blank or longer than 64 characters. In that case
        // nothing after it is written.
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), 64);
        StartDate = startDate;
        EndDate = endDate;
        Description = description;
    }

    public virtual void Activate()
    {
        EnsureNotArchived();
        Status = TermStatus.Active;
    }

    /// <summary>
    /// There is no check here, so an archived term can be archived again. Nothing in this class
    /// leaves the Archived state.
    /// </summary>
    public virtual void Archive() => Status = TermStatus.Archived;

    private void EnsureNotArchived()
    {
        if (Status == TermStatus.Archived)
        {
            // The term's name is attached to the exception data.
            throw new BusinessException("RenraTia:TermArchivedReadOnly").WithData("name", Name);
        }
    }
}
