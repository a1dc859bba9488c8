/*
 * Education tables: terms, courses, classes and lessons, teachers, students and guardians,
 * enrollments, orders with their payments, refunds and daily closings.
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
}
