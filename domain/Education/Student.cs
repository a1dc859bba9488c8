/*
 * A student and the guardians who may bind to the student in the parent portal with a one-time
 * bind code.
 */
using System.Security.Cryptography;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// StudentNo, TenantId and DepartmentId are set outside Update, so editing a student's details
/// never changes the number or department.
/// </summary>
public class Student : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string StudentNo { get; protected set; } = null!;
    public virtual string Name { get; protected set; } = null!;
    public virtual Gender Gender { get; protected set; }
    public virtual DateTime? BirthDate { get; protected set; }
    public virtual string? Phone { get; protected set; }
    public virtual string? Email { get; protected set; }
    public virtual string? SourceChannel { get; protected set; }
    public virtual string? Tags { get; protected set; }
    public virtual string? Remark { get; protected set; }
    public virtual Guid? UserId { get; protected set; }
    public virtual Guid? DepartmentId { get; protected set; }

    protected Student()
    {
    }

    public Student(Guid id, Guid? tenantId, string studentNo, string name, Gender gender, DateTime? birthDate, string? phone,
        string? email, string? sourceChannel, string? tags, string? remark, Guid? departmentId) : base(id)
    {
        TenantId = tenantId;
        StudentNo = studentNo;
        DepartmentId = departmentId;
        // Name is validated through Update: null, blank or over 64 characters throws before the
        // student is built.
        Update(name, gender, birthDate, phone, email, sourceChannel, tags, remark);
    }

    public virtual void Update(string name, Gender gender, DateTime? birthDate, string? phone, string? email, string? sourceChannel,
        string? tags, string? remark)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), 64);
        Gender = gender;
        BirthDate = birthDate;
        Phone = phone;
        Email = email;
        SourceChannel = sourceChannel;
        Tags = tags;
        Remark = remark;
    }

    /// <summary>
    /// Apart from the constructor, this is the only way the department changes.
    /// </summary>
    public virtual void SetDepartment(Guid? departmentId) => DepartmentId = departmentId;
}

/// <summary>
/// Guardians are an aggregate of their own, linked to a student only by StudentId.
/// </summary>
public class Guardian : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid StudentId { get; protected set; }
    public virtual string Name { get; protected set; } = null!;
    public virtual string Phone { get; protected set; } = null!;
    public virtual string? Relation { get; protected set; }
    public virtual bool IsPrimary { get; protected set; }
    public virtual string? Remark { get; protected set; }
    /// <summary>The portal user bound to this guardian, if any.</summary>
    public virtual Guid? UserId { get; protected set; }
    /// <summary>One-time code a parent enters to bind; cleared by binding.</summary>
    public virtual string? BindCode { get; protected set; }

    protected Guardian()
    {
    }

    public Guardian(Guid id, Guid? tenantId, Guid studentId, string name, string phone, string? relation, bool isPrimary, string? remark)
        : base(id)
    {
        TenantId = tenantId;
        StudentId = studentId;
        Update(name, phone, relation, isPrimary, remark);
        // A new guardian gets a bind code at once, so it can be bound in the portal without a
        // separate step to issue one.
        RegenerateBindCode();
    }

    public virtual void Update(string name, string phone, string? relation, bool isPrimary, string? remark)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), 64);
        // Unlike on Student, the phone is required here and limited to 32 characters.
        Phone = Check.NotNullOrWhiteSpace(phone, nameof(phone), 32);
        Relation = relation;
        IsPrimary = isPrimary;
        Remark = remark;
    }

    /// <summary>
    /// Changes only this guardian's flag; other guardians of the same student keep theirs.
    /// </summary>
    public virtual void SetPrimary(bool isPrimary) => IsPrimary = isPrimary;

    /// <summary>Issues a new 8-character code; the old one stops working.</summary>
    public virtual void RegenerateBindCode()
        => BindCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);

    public virtual void Bind(Guid userId, string bindCode)
    {
        // The entered code is trimmed and compared ignoring case, so " abcd2345 " matches
        // "ABCD2345"; when no code is issued, any entry is rejected.
        if (BindCode == null || !string.Equals(BindCode, bindCode.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new BusinessException("RenraTia:Portal:BindCodeInvalid");
        }
        // Clearing the code makes it single-use: after Unbind, RegenerateBindCode must issue a new
        // code before this guardian can be bound again.
        UserId = userId;
        BindCode = null;
    }

    /// <summary>
    /// Only the user link is removed; BindCode stays null, so the code used before cannot bind
    /// again.
    /// </summary>
    public virtual void Unbind() => UserId = null;
}
