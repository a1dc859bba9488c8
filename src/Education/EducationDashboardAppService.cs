/*
 * Builds the home-page summary for the current Monday-to-Sunday week. It derives the week window
 * and a seven-day trend window from the injected clock and resolves the consumption policy. It
 * then runs one repository query per metric and fills a single DTO. Consumption figures come only
 * from attendance and manual logs, and their deltas are negated into positive totals. Lesson,
 * new-student and consumption counts are bounded by the week, while active, low-balance,
 * open-class and pending-leave counts cover all current records regardless of date.
 */
using Microsoft.AspNetCore.Authorization;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;

namespace RenraTia.Education;

/// <summary>
/// 教育业务仪表盘：聚合消课、排课、学员消耗数据，返回首页可直接展示的汇总结果。
/// </summary>
[Authorize("RenraTia.EducationDashboard")]
public class EducationDashboardAppService : RenraTiaAppService, IEducationDashboardAppService
{
    private readonly IRepository<ConsumptionLog, Guid> _logRepository;
    private readonly IRepository<Lesson, Guid> _lessonRepository;
    private readonly IRepository<Student, Guid> _studentRepository;
    private readonly IRepository<ClassEnrollment, Guid> _enrollmentRepository;
    private readonly IRepository<CourseClass, Guid> _classRepository;
    private readonly IRepository<StudentLeave, Guid> _leaveRepository;
    private readonly IConsumptionPolicy _policy;
    private readonly IClock _clock;

    public EducationDashboardAppService(
        IRepository<ConsumptionLog, Guid> logRepository,
        IRepository<Lesson, Guid> lessonRepository,
        IRepository<Student, Guid> studentRepository,
        IRepository<ClassEnrollment, Guid> enrollmentRepository,
        IRepository<CourseClass, Guid> classRepository,
        IRepository<StudentLeave, Guid> leaveRepository,
        IConsumptionPolicy policy,
        IClock clock)
    {
        _logRepository = logRepository;
        _lessonRepository = lessonRepository;
        _studentRepository = studentRepository;
        _enrollmentRepository = enrollmentRepository;
        _classRepository = classRepository;
        _leaveRepository = leaveRepository;
        _policy = policy;
        _clock = clock;
    }

    /// <summary>
    /// 汇总首页指标卡、本周课次完成情况、财务消耗、风险学员和近 7 日趋势。
    /// </summary>
    public virtual async Task<EducationDashboardDto> GetSummaryAsync()
    {
        var today = _clock.Now.Date;
        // DayOfWeek numbers Sunday as 0, so (value + 6) % 7 gives the days elapsed since Monday.
        // For example, Wednesday 3 gives 9 % 7 = 2, so the week starts two days back, and Sunday 0
        // gives 6, which goes back to the preceding Monday.
        var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        // weekEnd is the exclusive upper bound used by every week query.
        var weekEnd = weekStart.AddDays(7);
        // The trend covers today plus the six preceding days, which makes seven buckets.
        var trendStart = today.AddDays(-6);
        var rules = await _policy.ResolveAsync();

        var dto = new EducationDashboardDto
        {
            WeekStart = weekStart,
            WeekEnd = weekEnd.AddDays(-1),
        };

        var weekLogs = await _logRepository.GetListAsync(x =>
            x.CreationTime >= weekStart && x.CreationTime < weekEnd
            && (x.Type == ConsumptionLogType.Attendance || x.Type == ConsumptionLogType.Manual));
        dto.WeekConsumptionCount = weekLogs.Count;
        // Negating the sums turns deductions recorded as negative deltas into positive consumed
        // sessions and amounts.
        dto.WeekConsumedSessions = weekLogs.Sum(x => -x.SessionsDelta);
        dto.WeekConsumedAmount = weekLogs.Sum(x => -x.AmountDelta);

        // Cancelled lessons are excluded from both the total and the completed count, so the rate
        // reflects only lessons still scheduled.
        var lessons = await _lessonRepository.GetListAsync(x =>
            x.LessonDate >= weekStart && x.LessonDate < weekEnd && x.Status != LessonStatus.Cancelled);
        dto.WeekLessonTotal = lessons.Count;
        dto.WeekLessonCompleted = lessons.Count(x => x.Status == LessonStatus.Completed);
        // A week with no non-cancelled lessons reports 100 instead of dividing by zero. Otherwise,
        // 7 completed of 9 gives 700 / 9 = 77.77…, which is rounded to 77.8.
        dto.LessonCompletionRate = dto.WeekLessonTotal == 0
            ? 100m
            : decimal.Round((decimal)dto.WeekLessonCompleted * 100 / dto.WeekLessonTotal, 1);

        var newStudents = await _studentRepository.GetListAsync(x =>
            x.CreationTime >= weekStart && x.CreationTime < weekEnd);
        dto.WeekNewStudents = newStudents.Count;

        // Active enrollments are fetched once and reused for both counts, and Distinct counts a
        // student with several active enrollments only once.
        var enrollments = await _enrollmentRepository.GetListAsync(x => x.Status == EnrollmentStatus.Active);
        dto.ActiveStudentCount = enrollments.Select(x => x.StudentId).Distinct().Count();
        // A threshold of zero or less disables the alert and reports 0. Otherwise only per-session
        // and package enrollments are checked, and a student counts if any of them is at or below
        // the threshold; with a threshold of 3, remaining 3 counts and remaining 4 does not.
        dto.LowBalanceStudentCount = rules.BalanceAlertThreshold > 0
            ? enrollments
                .Where(x => x.BillingType is CourseBillingType.PerSession or CourseBillingType.Package)
                .Where(x => x.RemainingSessions <= rules.BalanceAlertThreshold)
                .Select(x => x.StudentId)
                .Distinct()
                .Count()
            : 0;

        var openClasses = await _classRepository.GetListAsync(x => x.Status == ClassStatus.Open);
        dto.OpenClassCount = openClasses.Count;

        var pendingLeaves = await _leaveRepository.GetListAsync(x => x.Status == StudentLeaveStatus.Pending);
        dto.PendingLeaveCount = pendingLeaves.Count;

        // Trend logs are fetched in one query and split into days in memory.
        var trendLogs = await _logRepository.GetListAsync(x =>
            x.CreationTime >= trendStart
            && (x.Type == ConsumptionLogType.Attendance || x.Type == ConsumptionLogType.Manual));

        // Always produces exactly seven entries in ascending date order, and days without logs are
        // still added with zero values.
        for (var date = trendStart; date <= today; date = date.AddDays(1))
        {
            // Matching on the calendar date ignores the time of day.
            var dayLogs = trendLogs.Where(x => x.CreationTime.Date == date).ToList();
            dto.DailyTrend.Add(new DailyConsumptionTrendItemDto
            {
                Date = date,
                Count = dayLogs.Count,
                Sessions = dayLogs.Sum(x => -x.SessionsDelta),
                Amount = dayLogs.Sum(x => -x.AmountDelta),
            });
        }

        return dto;
    }
}
