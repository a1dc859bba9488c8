/*
 * DTOs and app service interfaces of courses, their classes and the classes' lessons.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Education;

/// <summary>
/// Paging without Sorting, since it extends PagedResultRequestDto. BillingType and IsEnabled are
/// nullable, so either can be left unset.
/// </summary>
public class GetCoursesInput : PagedResultRequestDto
{
    public string? FilterText { get; set; }
    public CourseBillingType? BillingType { get; set; }
    public bool? IsEnabled { get; set; }
}

/// <summary>
/// Shared by CreateAsync and UpdateAsync, so an update sends every field again.
/// </summary>
public class CreateUpdateCourseInput
{
    /// <summary>
    /// RequiredAttribute by default rejects null, empty and whitespace-only strings, so Name must
    /// hold visible text whenever data-annotation validation runs.
    /// </summary>
    [Required]
    public string Name { get; set; } = null!;
    public CourseBillingType BillingType { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// TotalSessions, SessionMinutes and ValidityDays are nullable ints with no range attribute, so
    /// this type places no limit on their values.
    /// </summary>
    public int? TotalSessions { get; set; }
    public int? SessionMinutes { get; set; }
    public int? ValidityDays { get; set; }
    public int? SubjectId { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// The initializer makes a body that omits IsEnabled bind as true, so an update must send false
    /// explicitly to disable a course.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}

/// <summary>
/// Read model. CourseNo, SubjectName and ClassCount appear here but not in the input.
/// </summary>
public class CourseDto
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public string CourseNo { get; set; } = null!;
    public string Name { get; set; } = null!;
    public CourseBillingType BillingType { get; set; }
    public decimal UnitPrice { get; set; }
    public int? TotalSessions { get; set; }
    public int? SessionMinutes { get; set; }
    public int? ValidityDays { get; set; }
    public int? SubjectId { get; set; }
    public string? SubjectName { get; set; }
    public string? Description { get; set; }
    public bool IsEnabled { get; set; }
    public int ClassCount { get; set; }
    public DateTime CreationTime { get; set; }
}

public interface ICourseAppService : IApplicationService
{
    Task<PagedResultDto<CourseDto>> GetListAsync(GetCoursesInput input);
    Task<CourseDto> GetAsync(Guid id);
    Task<CourseDto> CreateAsync(CreateUpdateCourseInput input);
    Task<CourseDto> UpdateAsync(Guid id, CreateUpdateCourseInput input);
    Task DeleteAsync(Guid id);
}

/// <summary>
/// Unlike GetCoursesInput, this extends PagedAndSortedResultRequestDto, so class lists also accept
/// a Sorting string.
/// </summary>
public class GetCourseClassesInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public Guid? CourseId { get; set; }
    public ClassStatus? Status { get; set; }
}

/// <summary>
/// Shared by CreateAsync and UpdateAsync. Name is required as it is for courses, and Capacity is a
/// plain int that binds as 0 when omitted.
/// </summary>
public class CreateUpdateCourseClassInput
{
    public Guid CourseId { get; set; }
    [Required]
    public string Name { get; set; } = null!;
    public Guid? TermId { get; set; }
    public string? TermName { get; set; }
    public int Capacity { get; set; }
    public string? ClassroomName { get; set; }
    public Guid? TeacherId { get; set; }
    /// <summary>
    /// StartDate and EndDate are both optional, and nothing in this type orders one before the
    /// other.
    /// </summary>
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? Remark { get; set; }
    public Guid? DepartmentId { get; set; }
}

/// <summary>
/// Status appears here but not in the input; the interface changes it only through OpenAsync and
/// CloseAsync.
/// </summary>
public class CourseClassDto
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public string ClassNo { get; set; } = null!;
    public Guid CourseId { get; set; }
    public string CourseName { get; set; } = null!;
    public string Name { get; set; } = null!;
    public Guid? TermId { get; set; }
    public string? TermName { get; set; }
    public int Capacity { get; set; }
    public string? ClassroomName { get; set; }
    public Guid? TeacherId { get; set; }
    public string? TeacherName { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public ClassStatus Status { get; set; }
    public Guid? DepartmentId { get; set; }
    public string? Remark { get; set; }
    public int ActiveEnrollmentCount { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>Schedules one lesson per date, all at the same times; the teacher defaults to the class's.</summary>
public class AddLessonsInput
{
    /// <summary>
    /// MinLengthAttribute counts collection items, so an empty LessonDates list fails validation.
    /// Duplicate dates are not rejected by this type.
    /// </summary>
    [Required, MinLength(1)]
    public List<DateTime> LessonDates { get; set; } = [];
    /// <summary>
    /// TimeOnly holds a time of day with no date or time zone, and the same value pairs with each
    /// date in LessonDates.
    /// </summary>
    public TimeOnly StartTime { get; set; }
    public TimeOnly EndTime { get; set; }
    public Guid? TeacherId { get; set; }
}

/// <summary>
/// Times come back as text, while AddLessonsInput takes them as TimeOnly.
/// </summary>
public class LessonDto
{
    public Guid Id { get; set; }
    public Guid ClassId { get; set; }
    public string LessonNo { get; set; } = null!;
    public DateTime LessonDate { get; set; }
    public string StartTimeText { get; set; } = null!;
    public string EndTimeText { get; set; } = null!;
    public Guid? TeacherId { get; set; }
    public string? TeacherName { get; set; }
    public string? ClassroomName { get; set; }
    public LessonStatus Status { get; set; }
}

public interface ICourseClassAppService : IApplicationService
{
    Task<PagedResultDto<CourseClassDto>> GetListAsync(GetCourseClassesInput input);
    Task<CourseClassDto> GetAsync(Guid id);
    Task<CourseClassDto> CreateAsync(CreateUpdateCourseClassInput input);
    Task<CourseClassDto> UpdateAsync(Guid id, CreateUpdateCourseClassInput input);
    Task<CourseClassDto> OpenAsync(Guid id);
    Task<CourseClassDto> CloseAsync(Guid id);
    Task DeleteAsync(Guid id);
    /// <summary>
    /// Both lesson methods return a ListResultDto, which is the whole list with no paging or total
    /// count.
    /// </summary>
    Task<ListResultDto<LessonDto>> GetLessonsAsync(Guid id);
    Task<ListResultDto<LessonDto>> AddLessonsAsync(Guid id, AddLessonsInput input);
}
