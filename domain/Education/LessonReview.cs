/*
 * A teacher's review of one student at one completed lesson (rating 1-5 and text), and whether
 * the student's guardians were told of it.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// Lesson, class, student, enrollment and reviewer are fixed at creation, with their numbers and
/// names copied in; afterwards only Rating, Content and GuardianNotified can change.
/// </summary>
public class LessonReview : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid LessonId { get; protected set; }
    public virtual string LessonNo { get; protected set; } = null!;
    public virtual Guid ClassId { get; protected set; }
    public virtual string ClassName { get; protected set; } = null!;
    public virtual Guid StudentId { get; protected set; }
    public virtual string StudentName { get; protected set; } = null!;
    public virtual Guid EnrollmentId { get; protected set; }
    public virtual int Rating { get; protected set; }
    public virtual string Content { get; protected set; } = null!;
    public virtual Guid ReviewerUserId { get; protected set; }
    public virtual string ReviewerUserName { get; protected set; } = null!;
    public virtual bool GuardianNotified { get; protected set; }

    protected LessonReview()
    {
    }

    public LessonReview(Guid id, Guid? tenantId, Guid lessonId, string lessonNo, Guid classId, string className, Guid studentId,
        string studentName, Guid enrollmentId, int rating, string content, Guid reviewerUserId, string reviewerUserName) : base(id)
    {
        TenantId = tenantId;
        LessonId = lessonId;
        LessonNo = lessonNo;
        ClassId = classId;
        ClassName = className;
        StudentId = studentId;
        StudentName = studentName;
        EnrollmentId = enrollmentId;
        ReviewerUserId = reviewerUserId;
        ReviewerUserName = reviewerUserName;
        // Creation goes through Update, so creating and editing set rating and content the same
        // way; neither makes a range check on the rating here.
        Update(rating, content);
    }

    public virtual void Update(int rating, string content)
    {
        // Editing does not reset GuardianNotified, so a review whose guardians were already told
        // stays marked as told.
        Rating = rating;
        Content = content;
    }

    /// <summary>
    /// One-way flag: nothing in this class sets it back to false, so a second call changes nothing.
    /// </summary>
    public virtual void MarkNotified() => GuardianNotified = true;
}
