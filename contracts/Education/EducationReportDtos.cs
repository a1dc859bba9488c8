/*
 * DTOs and app service interfaces of the education dashboard (the week's summary and the 7-day
 * consumption trend) and the education reports: teacher pay, class fill and renewal.
 */
using Volo.Abp.Application.Services;

namespace RenraTia.Education;

/// <summary>
/// One day of the trend. Count, Sessions and Amount are separate int, int and decimal totals for
/// that Date.
/// </summary>
public class DailyConsumptionTrendItemDto
{
    public DateTime Date { get; set; }
    public int Count { get; set; }
    public int Sessions { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>
/// WeekStart and WeekEnd accompany the week figures, and DailyTrend starts as an empty list rather
/// than null.
/// </summary>
public class EducationDashboardDto
{
    public DateTime WeekStart { get; set; }
    public DateTime WeekEnd { get; set; }
    public int WeekConsumptionCount { get; set; }
    public int WeekConsumedSessions { get; set; }
    public decimal WeekConsumedAmount { get; set; }
    public int WeekLessonTotal { get; set; }
    public int WeekLessonCompleted { get; set; }
    public decimal LessonCompletionRate { get; set; }
    public int WeekNewStudents { get; set; }
    public int ActiveStudentCount { get; set; }
    public int LowBalanceStudentCount { get; set; }
    public int OpenClassCount { get; set; }
    public int PendingLeaveCount { get; set; }
    public List<DailyConsumptionTrendItemDto> DailyTrend { get; set; } = [];
}

public interface IEducationDashboardAppService : IApplicationService
{
    /// <summary>
    /// Takes no input, so the week and the trend window are not chosen by the caller.
    /// </summary>
    Task<EducationDashboardDto> GetSummaryAsync();
}

/// <summary>
/// One input type is shared by all four methods of IEducationReportAppService. Of the report DTOs,
/// only RenewalReportDto echoes GraceDays back.
/// </summary>
public class GetEducationReportInput
{
    /// <summary>
    /// The dates are nullable here but non-nullable on every report DTO, so a report always states
    /// a concrete range even when the request leaves them out.
    /// </summary>
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? FilterText { get; set; }
    public int? GraceDays { get; set; }
    /// <summary>
    /// TermId is a nullable filter, while UnassignedTerm is a plain bool that binds as false when
    /// omitted.
    /// </summary>
    public Guid? TermId { get; set; }
    public bool UnassignedTerm { get; set; }
}

/// <summary>
/// One teacher's totals. PricedLessonCount and UnpricedLessonCount are kept as fields separate from
/// LessonCount.
/// </summary>
public class TeacherPayRowDto
{
    public Guid TeacherId { get; set; }
    public string TeacherName { get; set; } = null!;
    public int LessonCount { get; set; }
    /// <summary>
    /// TotalHours is a decimal, so fractional hours are kept rather than rounded to whole lessons.
    /// </summary>
    public decimal TotalHours { get; set; }
    public int AttendeeCount { get; set; }
    public int PricedLessonCount { get; set; }
    public int UnpricedLessonCount { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>
/// Header figures and the range used, alongside the per-teacher Items, which start as an empty
/// list.
/// </summary>
public class TeacherPayReportDto
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int TeacherCount { get; set; }
    public int LessonCount { get; set; }
    public decimal TotalHours { get; set; }
    public int AttendeeCount { get; set; }
    public decimal TotalAmount { get; set; }
    public int UnpricedLessonCount { get; set; }
    public List<TeacherPayRowDto> Items { get; set; } = [];
}

/// <summary>
/// One lesson in a teacher's pay detail. RateType and UnitAmount are nullable, and IsUnpriced is a
/// separate flag next to them.
/// </summary>
public class TeacherPayLessonRowDto
{
    public Guid LessonId { get; set; }
    public string LessonNo { get; set; } = null!;
    public DateTime LessonDate { get; set; }
    public string ClassName { get; set; } = null!;
    public string CourseName { get; set; } = null!;
    public decimal Hours { get; set; }
    public int AttendeeCount { get; set; }
    public TeacherPayRateType? RateType { get; set; }
    public decimal? UnitAmount { get; set; }
    public decimal Amount { get; set; }
    public bool IsUnpriced { get; set; }
}

/// <summary>
/// One class row, with FillRate held as a decimal beside the int Capacity and EnrolledCount.
/// </summary>
public class ClassFillRowDto
{
    public Guid ClassId { get; set; }
    public string ClassNo { get; set; } = null!;
    public string ClassName { get; set; } = null!;
    public string CourseName { get; set; } = null!;
    public string? TeacherName { get; set; }
    public int Capacity { get; set; }
    public int EnrolledCount { get; set; }
    public decimal FillRate { get; set; }
    public ClassStatus Status { get; set; }
}

/// <summary>
/// Header figures and the range used, next to the per-class Items, including separate counts of
/// full and idle classes.
/// </summary>
public class ClassFillReportDto
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int ClassCount { get; set; }
    public int CapacityTotal { get; set; }
    public int EnrolledTotal { get; set; }
    public decimal FillRate { get; set; }
    public int FullClassCount { get; set; }
    public int IdleClassCount { get; set; }
    public List<ClassFillRowDto> Items { get; set; } = [];
}

/// <summary>
/// Enrollment counts and student counts are kept as separate fields, and RenewalRate is a decimal.
/// </summary>
public class RenewalRowDto
{
    public Guid ClassId { get; set; }
    public string ClassName { get; set; } = null!;
    public int ExpiredEnrollmentCount { get; set; }
    public int ExpiredStudentCount { get; set; }
    public int RenewedStudentCount { get; set; }
    public decimal RenewalRate { get; set; }
}

/// <summary>
/// Also carries the GraceDays used and a RenewalAmount that the per-class rows do not have.
/// </summary>
public class RenewalReportDto
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int GraceDays { get; set; }
    public int ExpiredEnrollmentCount { get; set; }
    public int ExpiredStudentCount { get; set; }
    public int RenewedStudentCount { get; set; }
    public decimal RenewalRate { get; set; }
    public decimal RenewalAmount { get; set; }
    public List<RenewalRowDto> Items { get; set; } = [];
}

public interface IEducationReportAppService : IApplicationService
{
    Task<TeacherPayReportDto> GetTeacherPayAsync(GetEducationReportInput input);
    /// <summary>
    /// Returns a plain list with no paging for one teacher, taking the same filter input as the
    /// summary.
    /// </summary>
    Task<List<TeacherPayLessonRowDto>> GetTeacherPayDetailAsync(Guid teacherId, GetEducationReportInput input);
    Task<ClassFillReportDto> GetClassFillAsync(GetEducationReportInput input);
    Task<RenewalReportDto> GetRenewalAsync(GetEducationReportInput input);
}
