/*
 * A teacher's file: title, subjects, the sign-in user it is bound to, and its employment state
 * (active, suspended, resigned).
 */
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

public class Instructor : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string Name { get; protected set; } = null!;
    public virtual Guid? UserId { get; protected set; }
    public virtual InstructorTitle Title { get; protected set; }
    /// <summary>
    /// Starts as an empty array, so a new instructor has no subject ids and a null SubjectNames
    /// until SetSubjects runs.
    /// </summary>
    public virtual int[] SubjectIds { get; protected set; } = [];
    /// <summary>Subject titles joined with "、", for display and text search.</summary>
    public virtual string? SubjectNames { get; protected set; }
    public virtual string? Phone { get; protected set; }
    public virtual DateTime? HireDate { get; protected set; }
    public virtual DateTime? LeaveDate { get; protected set; }
    public virtual InstructorStatus Status { get; protected set; }
    public virtual int? MaxClassCount { get; protected set; }
    public virtual string? Remark { get; protected set; }

    protected Instructor()
    {
    }

    public Instructor(Guid id, Guid? tenantId, string name, Guid? userId, InstructorTitle title, string? phone, DateTime? hireDate,
        int? maxClassCount, string? remark) : base(id)
    {
        TenantId = tenantId;
        // Every new instructor starts Active, and Status is set before Update runs, so the status
        // moves below always begin from a defined state.
        Status = InstructorStatus.Active;
        Update(name, userId, title, phone, hireDate, maxClassCount, remark);
    }

    public virtual void Update(string name, Guid? userId, InstructorTitle title, string? phone, DateTime? hireDate, int? maxClassCount, string? remark)
    {
        // Check.NotNullOrWhiteSpace throws if the name is null, blank or longer than 64
        // characters, so a bad name also stops the constructor.
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), 64);
        UserId = userId;
        Title = title;
        Phone = phone;
        HireDate = hireDate;
        MaxClassCount = maxClassCount;
        Remark = remark;
    }

    public virtual void SetSubjects(int[] ids, string[] names)
    {
        SubjectIds = ids;
        // Ids and names are stored as given, without checking that their counts match; for the
        // names Math and Art the text is "Math、Art", and no names gives null.
        SubjectNames = names.Length == 0 ? null : string.Join("、", names);
    }

    public virtual void Resign(DateTime? leaveDate)
    {
        // Allowed from Active or Suspended only; MoveTo throws first, so a rejected call leaves
        // LeaveDate as it was.
        MoveTo(InstructorStatus.Resigned, InstructorStatus.Active, InstructorStatus.Suspended);
        LeaveDate = leaveDate;
    }

    public virtual void Suspend() => MoveTo(InstructorStatus.Suspended, InstructorStatus.Active);

    public virtual void Resume() => MoveTo(InstructorStatus.Active, InstructorStatus.Suspended);

    public virtual void Reinstate(DateTime? hireDate)
    {
        MoveTo(InstructorStatus.Active, InstructorStatus.Resigned);
        // A null hire date keeps the earlier one, and the leave date is cleared so a reinstated
        // instructor has no leave date on file.
        HireDate = hireDate ?? HireDate;
        LeaveDate = null;
    }

    /// <summary>
    /// The guard behind every status change: the current status must be one of from, or it throws
    /// with the name, the current status and the target; it changes no dates.
    /// </summary>
    private void MoveTo(InstructorStatus target, params InstructorStatus[] from)
    {
        if (!from.Contains(Status))
        {
            throw new BusinessException("RenraTia:Education:InstructorStatusInvalid")
                .WithData("name", Name).WithData("status", Status.ToString()).WithData("target", target.ToString());
        }
        Status = target;
    }
}
