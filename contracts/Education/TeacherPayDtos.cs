/*
 * DTOs and app service interfaces of teacher pay rates and the teacher's own portal (profile,
 * overview, lessons and classes).
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Education;

/// <summary>
/// Paging comes from PagedResultRequestDto, and TeacherId, CourseId and FilterText are all
/// nullable.
/// </summary>
public class GetTeacherPayRatesInput : PagedResultRequestDto
{
    public Guid? TeacherId { get; set; }
    public Guid? CourseId { get; set; }
    public string? FilterText { get; set; }
}

/// <summary>
/// Serves both CreateAsync and UpdateAsync. TeacherName is nullable here but non-null on
/// TeacherPayRateDto, and CourseId, CourseName and InstructorTitle are optional as well.
/// </summary>
public class CreateUpdateTeacherPayRateInput
{
    public Guid TeacherId { get; set; }
    public string? TeacherName { get; set; }
    public Guid? CourseId { get; set; }
    public string? CourseName { get; set; }
    public TeacherPayRateType RateType { get; set; }
    public decimal Amount { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public string? Remark { get; set; }
    public InstructorTitle? InstructorTitle { get; set; }
}

/// <summary>
/// CourseId, CourseName, Remark and InstructorTitle are nullable. TeacherId, RateType, Amount and
/// EffectiveFrom are always present.
/// </summary>
public class TeacherPayRateDto
{
    public Guid Id { get; set; }
    public Guid TeacherId { get; set; }
    public string TeacherName { get; set; } = null!;
    public Guid? CourseId { get; set; }
    public string? CourseName { get; set; }
    public TeacherPayRateType RateType { get; set; }
    public decimal Amount { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public string? Remark { get; set; }
    public InstructorTitle? InstructorTitle { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// GetEffectiveAsync returns a nullable DTO, so a caller must handle a null result for a given
/// teacher, course and date.
/// </summary>
public interface ITeacherPayRateAppService : IApplicationService
{
    Task<PagedResultDto<TeacherPayRateDto>> GetListAsync(GetTeacherPayRatesInput input);
    Task<TeacherPayRateDto> GetAsync(Guid id);
    Task<TeacherPayRateDto> CreateAsync(CreateUpdateTeacherPayRateInput input);
    Task<TeacherPayRateDto> UpdateAsync(Guid id, CreateUpdateTeacherPayRateInput input);
    Task DeleteAsync(Guid id);
    Task<TeacherPayRateDto?> GetEffectiveAsync(Guid teacherId, Guid? courseId, DateTime onDate);
}

/// <summary>
/// IsFiled is the only non-nullable member. Every other field, including Status and Title, is
/// nullable.
/// </summary>
public class TeacherProfileDto
{
    public bool IsFiled { get; set; }
    public string? Name { get; set; }
    public InstructorTitle? Title { get; set; }
    public string? TitleName { get; set; }
    public string? SubjectNames { get; set; }
    public string? Phone { get; set; }
    public DateTime? HireDate { get; set; }
    public InstructorStatus? Status { get; set; }
}

/// <summary>
/// LessonMinutes is an int. StudentCount, AttendedCount and ReviewCount are separate counts kept on
/// each lesson.
/// </summary>
public class TeacherLessonDto
{
    public Guid LessonId { get; set; }
    public string LessonNo { get; set; } = null!;
    public Guid ClassId { get; set; }
    public string ClassName { get; set; } = null!;
    public string CourseName { get; set; } = null!;
    public string? ClassroomName { get; set; }
    public DateTime LessonDate { get; set; }
    public string StartTimeText { get; set; } = null!;
    public string EndTimeText { get; set; } = null!;
    public int LessonMinutes { get; set; }
    public LessonStatus Status { get; set; }
    public bool IsMakeup { get; set; }
    public int StudentCount { get; set; }
    public int AttendedCount { get; set; }
    public int ReviewCount { get; set; }
}

/// <summary>
/// TermName and ClassroomName are nullable, and StudentCount is a plain int.
/// </summary>
public class TeacherClassDto
{
    public Guid ClassId { get; set; }
    public string ClassNo { get; set; } = null!;
    public string ClassName { get; set; } = null!;
    public string CourseName { get; set; } = null!;
    public string? TermName { get; set; }
    public string? ClassroomName { get; set; }
    public ClassStatus Status { get; set; }
    public int StudentCount { get; set; }
}

/// <summary>
/// TodayLessons and Classes start as empty lists. StudentCount is a separate int beside them.
/// </summary>
public class TeacherOverviewDto
{
    public string? TeacherName { get; set; }
    public DateTime Today { get; set; }
    public int TodayLessonCount { get; set; }
    public int WeekLessonCount { get; set; }
    public int WeekCompletedCount { get; set; }
    public int PendingAttendanceCount { get; set; }
    public int PendingReviewCount { get; set; }
    public List<TeacherLessonDto> TodayLessons { get; set; } = [];
    public List<TeacherClassDto> Classes { get; set; } = [];
    public int StudentCount { get; set; }
}

/// <summary>
/// Does not derive from PagedResultRequestDto, so GetMyLessonsAsync takes no paging. Both ends of
/// the date range are nullable.
/// </summary>
public class GetTeacherLessonsInput
{
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
}

/// <summary>
/// None of these methods takes a teacher id.
/// </summary>
public interface ITeacherPortalAppService : IApplicationService
{
    Task<TeacherProfileDto> GetMyProfileAsync();
    Task<TeacherOverviewDto> GetOverviewAsync();
    Task<IReadOnlyList<TeacherLessonDto>> GetMyLessonsAsync(GetTeacherLessonsInput input);
    Task<IReadOnlyList<TeacherClassDto>> GetMyClassesAsync();
}
