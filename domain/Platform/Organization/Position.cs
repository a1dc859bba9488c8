/*
 * A position (job title) of the organization, optionally belonging to one department
 * (organization unit).
 */
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform;

/// <summary>
/// A department is optional; with a null DepartmentId the position belongs to no organization unit.
/// </summary>
public class Position : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string Code { get; protected set; } = null!;
    public virtual string Name { get; protected set; } = null!;
    public virtual Guid? DepartmentId { get; protected set; }
    public virtual int Sort { get; protected set; }
    public virtual string? Remark { get; protected set; }
    public virtual bool IsEnabled { get; protected set; }

    protected Position()
    {
    }

    /// <summary>
    /// Goes through Update, so the same blank and length checks apply on creation.
    /// </summary>
    public Position(Guid id, string code, string name, Guid? departmentId, int sort, string? remark, bool isEnabled) : base(id)
    {
        Update(code, name, departmentId, sort, remark, isEnabled);
    }

    /// <summary>
    /// Throws if Code is blank or longer than 64 characters, or if Name is blank or longer than
    /// 128. The other fields are stored as given, and Code uniqueness is not checked here.
    /// </summary>
    public virtual void Update(string code, string name, Guid? departmentId, int sort, string? remark, bool isEnabled)
    {
        Code = Check.NotNullOrWhiteSpace(code, nameof(code), 64);
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), 128);
        DepartmentId = departmentId;
        Sort = sort;
        Remark = remark;
        IsEnabled = isEnabled;
    }
}
