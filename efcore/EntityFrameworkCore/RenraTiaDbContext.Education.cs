/*
 * Education tables: terms, courses, classes and lessons, teachers, students and guardians,
 * enrollments, orders with their payments, refunds and daily closings; attendance, consumption and
 * its adjustments, leaves with their approval steps, lesson reviews and teacher pay rates.
 */
using Microsoft.EntityFrameworkCore;
using RenraTia.Education;

namespace RenraTia.EntityFrameworkCore;

public partial class RenraTiaDbContext
{
    public DbSet<Term> Terms { get; set; } = null!;
    public DbSet<Course> Courses { get; set; } = null!;
    public DbSet<CourseClass> CourseClasses { get; set; } = null!;
    public DbSet<Lesson> Lessons { get; set; } = null!;
    public DbSet<Instructor> Instructors { get; set; } = null!;
    public DbSet<Student> Students { get; set; } = null!;
    public DbSet<Guardian> Guardians { get; set; } = null!;
    public DbSet<ClassEnrollment> ClassEnrollments { get; set; } = null!;
    public DbSet<EnrollmentOrder> EnrollmentOrders { get; set; } = null!;
    public DbSet<EnrollmentPayment> EnrollmentPayments { get; set; } = null!;
    public DbSet<EnrollmentRefund> EnrollmentRefunds { get; set; } = null!;
    public DbSet<EnrollmentDailyClosing> EnrollmentDailyClosings { get; set; } = null!;
    public DbSet<AttendanceRecord> AttendanceRecords { get; set; } = null!;
    public DbSet<ConsumptionLog> ConsumptionLogs { get; set; } = null!;
    public DbSet<ConsumptionAdjustRequest> ConsumptionAdjustRequests { get; set; } = null!;
    public DbSet<StudentLeave> StudentLeaves { get; set; } = null!;
    public DbSet<LeaveApprovalStep> LeaveApprovalSteps { get; set; } = null!;
    public DbSet<LessonReview> LessonReviews { get; set; } = null!;
    public DbSet<TeacherPayRate> TeacherPayRates { get; set; } = null!;
}
