/*
 * DTOs and app service interfaces of attendance and consumption: a lesson's roster and the
 * submitted attendance, attendance records, consumption logs, manual adjustments (direct or
 * through review) and the consumption settings.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Education;

/// <summary>
/// Read model for taking attendance on one lesson: the lesson header fields plus the roster, which
/// starts as an empty list rather than null.
/// </summary>
public class LessonAttendanceDto
{
    public Guid Id { get; set; }
    public string LessonNo { get; set; } = null!;
    public Guid ClassId { get; set; }
    public string ClassName { get; set; } = null!;
    public string CourseName { get; set; } = null!;
    public Guid? TeacherId { get; set; }
    public string? TeacherName { get; set; }
    public DateTime LessonDate { get; set; }
    /// <summary>
    /// Start and end times arrive as preformatted text rather than TimeOnly, so a client shows them
    /// as given and cannot compute with them.
    /// </summary>
    public string StartTimeText { get; set; } = null!;
    public string EndTimeText { get; set; } = null!;
    public int LessonMinutes { get; set; }
    public LessonStatus Status { get; set; }
    public List<AttendanceRosterItemDto> Roster { get; set; } = [];
}

/// <summary>
/// RemainingSessions and RemainingAmount are nullable, so a roster entry may lack either balance.
/// RecordedStatus is nullable, so an entry can carry no recorded status at all.
/// </summary>
public class AttendanceRosterItemDto
{
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = null!;
    public Guid EnrollmentId { get; set; }
    public int? RemainingSessions { get; set; }
    public decimal? RemainingAmount { get; set; }
    public AttendanceStatus? RecordedStatus { get; set; }
    public int ConsumedSessions { get; set; }
    public decimal ConsumedAmount { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// One student's mark in a submission. It is keyed by StudentId, not by the EnrollmentId that the
/// roster also exposes.
/// </summary>
public class AttendanceSubmitItem
{
    public Guid StudentId { get; set; }
    public AttendanceStatus Status { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// Items starts as an empty list, so a body that omits it binds to an empty submission rather than
/// to null.
/// </summary>
public class AttendanceSubmitInput
{
    public Guid LessonId { get; set; }
    public List<AttendanceSubmitItem> Items { get; set; } = [];
}

/// <summary>
/// Counts by status (attended, absent, leave, makeup), a total count, and the sessions and amount
/// consumed, given as separate int and decimal totals.
/// </summary>
public class AttendanceSubmitResultDto
{
    public Guid LessonId { get; set; }
    public string LessonNo { get; set; } = null!;
    public int AttendedCount { get; set; }
    public int AbsentCount { get; set; }
    public int LeaveCount { get; set; }
    public int MakeupCount { get; set; }
    public int TotalCount { get; set; }
    public int TotalConsumedSessions { get; set; }
    public decimal TotalConsumedAmount { get; set; }
}

/// <summary>
/// Extends PagedResultRequestDto, which gives SkipCount and MaxResultCount but no Sorting. Every
/// filter is nullable.
/// </summary>
public class GetAttendanceRecordsInput : PagedResultRequestDto
{
    public Guid? LessonId { get; set; }
    public Guid? ClassId { get; set; }
    public Guid? StudentId { get; set; }
    public AttendanceStatus? Status { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
}

/// <summary>
/// One student's attendance on one lesson, flattened with the lesson, class and student names so
/// that a list row needs no further lookups.
/// </summary>
public class AttendanceRecordDto
{
    public Guid Id { get; set; }
    public Guid LessonId { get; set; }
    public string LessonNo { get; set; } = null!;
    public DateTime LessonDate { get; set; }
    public Guid ClassId { get; set; }
    public string ClassName { get; set; } = null!;
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = null!;
    public Guid EnrollmentId { get; set; }
    public AttendanceStatus Status { get; set; }
    public int ConsumedSessions { get; set; }
    public decimal ConsumedAmount { get; set; }
    public string? Remark { get; set; }
}

public interface IAttendanceAppService : IApplicationService
{
    Task<LessonAttendanceDto> GetLessonAttendanceAsync(Guid lessonId);
    Task<AttendanceSubmitResultDto> SubmitAsync(AttendanceSubmitInput input);
    Task<PagedResultDto<AttendanceRecordDto>> GetRecordListAsync(GetAttendanceRecordsInput input);
}

/// <summary>
/// Uses the same paging base as the attendance list. The nullable filters narrow by enrollment,
/// student, class, log type and date range.
/// </summary>
public class GetConsumptionLogsInput : PagedResultRequestDto
{
    public Guid? EnrollmentId { get; set; }
    public Guid? StudentId { get; set; }
    public Guid? ClassId { get; set; }
    public ConsumptionLogType? Type { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
}

/// <summary>
/// LessonId and LessonNo are nullable, so a log entry need not belong to a lesson. The deltas are
/// int and decimal and can hold negative values, and both balances after the change are reported.
/// </summary>
public class ConsumptionLogDto
{
    public Guid Id { get; set; }
    public DateTime CreationTime { get; set; }
    public Guid EnrollmentId { get; set; }
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = null!;
    public Guid ClassId { get; set; }
    public string ClassName { get; set; } = null!;
    public Guid? LessonId { get; set; }
    public string? LessonNo { get; set; }
    public ConsumptionLogType Type { get; set; }
    public int SessionsDelta { get; set; }
    public decimal AmountDelta { get; set; }
    public int BalanceAfterSessions { get; set; }
    public decimal BalanceAfterAmount { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// Input of AdjustAsync. Both deltas are plain int and decimal with no range attribute, so this
/// type places no limit on their sign or size.
/// </summary>
public class ConsumptionManualAdjustInput
{
    public Guid EnrollmentId { get; set; }
    public int SessionsDelta { get; set; }
    public decimal AmountDelta { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// Adds an optional approver to the adjustment fields. SubmitAdjustRequestAsync takes this type
/// while AdjustAsync takes the base type, so both paths share EnrollmentId, the deltas and the
/// remark.
/// </summary>
public class SubmitConsumptionAdjustInput : ConsumptionManualAdjustInput
{
    public Guid? ApproverUserId { get; set; }
    public string? ApproverName { get; set; }
}

public class GetConsumptionAdjustRequestsInput : PagedResultRequestDto
{
    public Guid? EnrollmentId { get; set; }
    public Guid? StudentId { get; set; }
    public ConsumptionAdjustStatus? Status { get; set; }
}

/// <summary>
/// ReviewTicketNo and CompletedTime are nullable, so a request may carry neither alongside its
/// Status.
/// </summary>
public class ConsumptionAdjustRequestDto
{
    public Guid Id { get; set; }
    public string RequestNo { get; set; } = null!;
    public Guid EnrollmentId { get; set; }
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = null!;
    public Guid ClassId { get; set; }
    public string ClassName { get; set; } = null!;
    public int SessionsDelta { get; set; }
    public decimal AmountDelta { get; set; }
    public string? Remark { get; set; }
    public ConsumptionAdjustStatus Status { get; set; }
    public string? ReviewTicketNo { get; set; }
    public DateTime? CompletedTime { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// One DTO serves both GetSettingsAsync and SaveSettingsAsync, so a field added here is both read
/// and saved.
/// </summary>
public class ConsumptionSettingsDto
{
    public ConsumptionDeductUnitKind DeductUnit { get; set; }
    public int UnitMinutes { get; set; }
    public ConsumptionDeductTimingKind DeductTiming { get; set; }
    public AbsencePolicyKind AbsencePolicy { get; set; }
    public LeavePolicyKind LeavePolicy { get; set; }
    public MakeupPolicyKind MakeupPolicy { get; set; }
    public ExpiryPolicyKind ExpiryPolicy { get; set; }
    public int BalanceAlertThreshold { get; set; }
    public bool ManualAdjustRequiresApproval { get; set; }
}

public interface IConsumptionAppService : IApplicationService
{
    Task<PagedResultDto<ConsumptionLogDto>> GetLogListAsync(GetConsumptionLogsInput input);
    /// <summary>
    /// AdjustAsync answers with a ConsumptionLogDto, while SubmitAdjustRequestAsync answers with a
    /// ConsumptionAdjustRequestDto record.
    /// </summary>
    Task<ConsumptionLogDto> AdjustAsync(ConsumptionManualAdjustInput input);
    Task<ConsumptionAdjustRequestDto> SubmitAdjustRequestAsync(SubmitConsumptionAdjustInput input);
    Task<PagedResultDto<ConsumptionAdjustRequestDto>> GetAdjustRequestListAsync(GetConsumptionAdjustRequestsInput input);
    Task<ConsumptionSettingsDto> GetSettingsAsync();
    Task SaveSettingsAsync(ConsumptionSettingsDto input);
}
