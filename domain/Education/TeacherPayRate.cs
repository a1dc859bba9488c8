/*
 * A teacher's pay rate from a date on: for one course or all, per lesson, per hour or per
 * attendee. Rates under LevelDefaultTeacherId are the defaults of an instructor title.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

public class TeacherPayRate : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>The teacher id under which a title's default rates are kept.</summary>
    public static readonly Guid LevelDefaultTeacherId = Guid.Empty;

    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid TeacherId { get; protected set; }
    public virtual string TeacherName { get; protected set; } = null!;
    public virtual Guid? CourseId { get; protected set; }
    public virtual string? CourseName { get; protected set; }
    public virtual TeacherPayRateType RateType { get; protected set; }
    public virtual decimal Amount { get; protected set; }
    public virtual DateTime EffectiveFrom { get; protected set; }
    public virtual string? Remark { get; protected set; }
    public virtual InstructorTitle? InstructorTitle { get; protected set; }

    protected TeacherPayRate()
    {
    }

    public TeacherPayRate(Guid id, Guid? tenantId, Guid teacherId, string teacherName, Guid? courseId, string? courseName,
        TeacherPayRateType rateType, decimal amount, DateTime effectiveFrom, string? remark, InstructorTitle? instructorTitle = null)
        : base(id)
    {
        TenantId = tenantId;
        Update(teacherId, teacherName, courseId, courseName, rateType, amount, effectiveFrom, remark, instructorTitle);
    }

    public virtual void Update(Guid teacherId, string teacherName, Guid? courseId, string? courseName, TeacherPayRateType rateType,
        decimal amount, DateTime effectiveFrom, string? remark, InstructorTitle? instructorTitle = null)
    {
        TeacherId = teacherId;
        TeacherName = teacherName;
        CourseId = courseId;
        CourseName = courseName;
        RateType = rateType;
        Amount = amount;
        EffectiveFrom = effectiveFrom.Date;
        Remark = remark;
        InstructorTitle = instructorTitle;
    }

    /// <summary>The pay for one lesson of the given length and attendees.</summary>
    public virtual decimal Calculate(decimal hours, int attendeeCount) => RateType switch
    {
        TeacherPayRateType.PerHour => Amount * hours,
        TeacherPayRateType.PerPerson => Amount * attendeeCount,
        _ => Amount
    };
}
