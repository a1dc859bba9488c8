/*
 * A course (what is sold and taught), its class sections (CourseClass) and their scheduled
 * lessons. Classes and lessons keep name snapshots of the course, class and teacher.
 */
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// CourseNo and TenantId are fixed at construction, and every other field is set only through
/// Update. The constructor calls Update with isEnabled true, so a new course always starts enabled.
/// </summary>
public class Course : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string CourseNo { get; protected set; } = null!;
    public virtual string Name { get; protected set; } = null!;
    public virtual CourseBillingType BillingType { get; protected set; }
    public virtual decimal UnitPrice { get; protected set; }
    public virtual int? TotalSessions { get; protected set; }
    public virtual int? SessionMinutes { get; protected set; }
    public virtual int? ValidityDays { get; protected set; }
    public virtual int? SubjectId { get; protected set; }
    public virtual string? SubjectName { get; protected set; }
    public virtual string? Description { get; protected set; }
    public virtual bool IsEnabled { get; protected set; }

    protected Course()
    {
    }

    /// <summary>
    /// The subjectTitle argument is stored as SubjectName.
    /// </summary>
    public Course(Guid id, Guid? tenantId, string courseNo, string name, CourseBillingType billingType, decimal unitPrice,
        int? totalSessions, int? sessionMinutes, int? validityDays, int? subjectId, string? subjectTitle, string? description) : base(id)
    {
        TenantId = tenantId;
        CourseNo = courseNo;
        Update(name, billingType, unitPrice, totalSessions, sessionMinutes, validityDays, subjectId, subjectTitle, description, true);
    }

    public virtual void Update(string name, CourseBillingType billingType, decimal unitPrice, int? totalSessions, int? sessionMinutes,
        int? validityDays, int? subjectId, string? subjectTitle, string? description, bool isEnabled)
    {
        // ABP's Check.NotNullOrWhiteSpace throws an ArgumentException for a null or blank name or
        // one longer than 128 characters, and otherwise returns the name unchanged.
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), 128);
        BillingType = billingType;
        UnitPrice = unitPrice;
        TotalSessions = totalSessions;
        SessionMinutes = sessionMinutes;
        ValidityDays = validityDays;
        SubjectId = subjectId;
        SubjectName = subjectTitle;
        Description = description;
        IsEnabled = isEnabled;
    }
}

/// <summary>
/// A class starts Preparing. Open is allowed only from Preparing, and Close from Preparing or Open,
/// so Closed is final here; no method of this class sets Deleted. CourseId and CourseName are set
/// once in the constructor and Update does not change them, so they stay a copy of the course as it
/// was then.
/// </summary>
public class CourseClass : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string ClassNo { get; protected set; } = null!;
    public virtual Guid CourseId { get; protected set; }
    public virtual string CourseName { get; protected set; } = null!;
    public virtual string Name { get; protected set; } = null!;
    public virtual Guid? TermId { get; protected set; }
    public virtual string? TermName { get; protected set; }
    /// <summary>
    /// Capacity is stored as given; Update does no range check.
    /// </summary>
    public virtual int Capacity { get; protected set; }
    public virtual string? ClassroomName { get; protected set; }
    public virtual Guid? TeacherId { get; protected set; }
    public virtual string? TeacherName { get; protected set; }
    public virtual DateTime? StartDate { get; protected set; }
    public virtual DateTime? EndDate { get; protected set; }
    public virtual ClassStatus Status { get; protected set; }
    public virtual Guid? DepartmentId { get; protected set; }
    public virtual string? Remark { get; protected set; }

    protected CourseClass()
    {
    }

    /// <summary>
    /// Takes a term name but no term id, so TermId stays null until SetTerm is called.
    /// </summary>
    public CourseClass(Guid id, Guid? tenantId, string classNo, Guid courseId, string courseName, string name, string? termName,
        int capacity, string? classroomName, Guid? teacherId, string? teacherName, DateTime? startDate, DateTime? endDate,
        string? remark, Guid? departmentId) : base(id)
    {
        TenantId = tenantId;
        ClassNo = classNo;
        CourseId = courseId;
        CourseName = courseName;
        DepartmentId = departmentId;
        // Status is set before Update runs, and Update never touches it, so later edits keep the
        // class's current status.
        Status = ClassStatus.Preparing;
        Update(name, termName, capacity, classroomName, teacherId, teacherName, startDate, endDate, remark);
    }

    public virtual void Update(string name, string? termName, int capacity, string? classroomName, Guid? teacherId,
        string? teacherName, DateTime? startDate, DateTime? endDate, string? remark)
    {
        // The same name rule as Course: it must not be blank and may be at most 128 characters
        // long.
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), 128);
        // Update sets TermName even when TermId links a term, so a later Update replaces the name
        // that SetTerm copied from the term.
        TermName = termName;
        Capacity = capacity;
        ClassroomName = classroomName;
        TeacherId = teacherId;
        TeacherName = teacherName;
        StartDate = startDate;
        EndDate = endDate;
        Remark = remark;
    }

    /// <summary>Links the class to a term; without a term the hand-typed term name given to Update stays.</summary>
    public virtual void SetTerm(Guid? termId, string? termName)
    {
        // SetTerm(null, "Spring") clears TermId and ignores the name, leaving whatever TermName
        // was already stored.
        TermId = termId;
        if (termId.HasValue)
        {
            TermName = termName;
        }
    }

    public virtual void SetDepartment(Guid? departmentId) => DepartmentId = departmentId;

    public virtual void Open() => MoveTo(ClassStatus.Open, ClassStatus.Preparing);

    public virtual void Close() => MoveTo(ClassStatus.Closed, ClassStatus.Preparing, ClassStatus.Open);

    /// <summary>
    /// Throws a BusinessException carrying the class number, the current status and the target
    /// status, and leaves the status unchanged.
    /// </summary>
    private void MoveTo(ClassStatus target, params ClassStatus[] from)
    {
        if (!from.Contains(Status))
        {
            throw new BusinessException("RenraTia:Education:ClassStatusInvalid")
                .WithData("classNo", ClassNo).WithData("status", Status.ToString()).WithData("target", target.ToString());
        }
        Status = target;
    }
}

/// <summary>
/// The class name, course name and classroom are copied from the CourseClass when the lesson is
/// created, so later edits to the class do not reach it. The teacher comes in as separate arguments
/// rather than from the class, so a lesson can have a different teacher.
/// </summary>
public class Lesson : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid ClassId { get; protected set; }
    public virtual string ClassName { get; protected set; } = null!;
    public virtual string CourseName { get; protected set; } = null!;
    public virtual string LessonNo { get; protected set; } = null!;
    public virtual DateTime LessonDate { get; protected set; }
    public virtual TimeOnly StartTime { get; protected set; }
    public virtual TimeOnly EndTime { get; protected set; }
    public virtual Guid? TeacherId { get; protected set; }
    public virtual string? TeacherName { get; protected set; }
    public virtual string? ClassroomName { get; protected set; }
    public virtual bool IsMakeup { get; protected set; }
    public virtual LessonStatus Status { get; protected set; }

    protected Lesson()
    {
    }

    public Lesson(Guid id, Guid? tenantId, CourseClass courseClass, string lessonNo, DateTime lessonDate, TimeOnly startTime,
        TimeOnly endTime, Guid? teacherId, string? teacherName) : base(id)
    {
        TenantId = tenantId;
        ClassId = courseClass.Id;
        ClassName = courseClass.Name;
        CourseName = courseClass.CourseName;
        ClassroomName = courseClass.ClassroomName;
        LessonNo = lessonNo;
        // Only the date part is kept, and the times live in StartTime and EndTime; nothing checks
        // that EndTime comes after StartTime.
        LessonDate = lessonDate.Date;
        StartTime = startTime;
        EndTime = endTime;
        TeacherId = teacherId;
        TeacherName = teacherName;
        Status = LessonStatus.Scheduled;
    }

    /// <summary>
    /// Sets Completed from any status, Cancelled included.
    /// </summary>
    public virtual void Complete() => Status = LessonStatus.Completed;
}
