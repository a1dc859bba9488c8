/*
 * DTOs and app service interface of lesson reviews: a lesson's review workspace, reviews, and
 * drafts written by the AI model.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Education;

/// <summary>
/// GuardianNotified is a bool stored on the review. It is distinct from the NotifyGuardian flag of
/// the input and from the NotifyGuardianAsync call.
/// </summary>
public class LessonReviewDto
{
    public Guid Id { get; set; }
    public Guid LessonId { get; set; }
    public string LessonNo { get; set; } = null!;
    public Guid ClassId { get; set; }
    public string ClassName { get; set; } = null!;
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = null!;
    public Guid EnrollmentId { get; set; }
    public int Rating { get; set; }
    public string Content { get; set; } = null!;
    public Guid ReviewerUserId { get; set; }
    public string ReviewerUserName { get; set; } = null!;
    public bool GuardianNotified { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime LastModificationTime { get; set; }
}

/// <summary>
/// One student of a lesson's roster. AttendanceStatus, RemainingSessions and Review are all
/// nullable, so a roster entry can exist with no review attached.
/// </summary>
public class LessonReviewRosterItemDto
{
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = null!;
    public Guid EnrollmentId { get; set; }
    public AttendanceStatus? AttendanceStatus { get; set; }
    public int? RemainingSessions { get; set; }
    public LessonReviewDto? Review { get; set; }
}

/// <summary>
/// Start and end times are carried as text, not as time values. Roster starts as an empty list.
/// </summary>
public class LessonReviewWorkspaceDto
{
    public Guid Id { get; set; }
    public string LessonNo { get; set; } = null!;
    public Guid ClassId { get; set; }
    public string ClassName { get; set; } = null!;
    public string CourseName { get; set; } = null!;
    public string? TeacherName { get; set; }
    public DateTime LessonDate { get; set; }
    public string StartTimeText { get; set; } = null!;
    public string EndTimeText { get; set; } = null!;
    public LessonStatus Status { get; set; }
    public List<LessonReviewRosterItemDto> Roster { get; set; } = [];
}

/// <summary>
/// Serves both CreateAsync and UpdateAsync. It names the lesson and the student by id and carries
/// the NotifyGuardian bool alongside the rating and content.
/// </summary>
public class CreateUpdateLessonReviewInput
{
    public Guid LessonId { get; set; }
    public Guid StudentId { get; set; }
    public int Rating { get; set; }
    public string Content { get; set; } = null!;
    public bool NotifyGuardian { get; set; }
}

/// <summary>
/// Paging comes from PagedResultRequestDto. Every filter, including MinRating and the From and To
/// range, is nullable.
/// </summary>
public class GetLessonReviewsInput : PagedResultRequestDto
{
    public Guid? LessonId { get; set; }
    public Guid? ClassId { get; set; }
    public Guid? StudentId { get; set; }
    public int? MinRating { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
}

/// <summary>
/// Input of GenerateDraftAsync: a lesson, a student, a rating and optional Notes.
/// </summary>
public class GenerateReviewDraftInput
{
    public Guid LessonId { get; set; }
    public Guid StudentId { get; set; }
    public int Rating { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Model is nullable, and LatencyMs is a long.
/// </summary>
public class ReviewDraftDto
{
    public string Content { get; set; } = null!;
    public string? Model { get; set; }
    public long LatencyMs { get; set; }
}

/// <summary>
/// GetWorkspaceAsync works by lesson id, while UpdateAsync and NotifyGuardianAsync work by review
/// id.
/// </summary>
public interface ILessonReviewAppService : IApplicationService
{
    Task<LessonReviewWorkspaceDto> GetWorkspaceAsync(Guid lessonId);
    Task<LessonReviewDto> CreateAsync(CreateUpdateLessonReviewInput input);
    Task<LessonReviewDto> UpdateAsync(Guid id, CreateUpdateLessonReviewInput input);
    Task<PagedResultDto<LessonReviewDto>> GetListAsync(GetLessonReviewsInput input);
    Task<LessonReviewDto> NotifyGuardianAsync(Guid id);
    Task<ReviewDraftDto> GenerateDraftAsync(GenerateReviewDraftInput input);
}
