/*
 * Computes three read-only reports over the half-open range [start, endExclusive): teacher pay,
 * class fill and renewal, building each one fresh from the repositories on every call. Both pay
 * methods go through EvaluateLessonsAsync, which loads the matching lessons. It then gathers
 * attendance counts, each class's course, all pay rates and instructor titles, and resolves one
 * rate and amount per lesson. The class fill report counts enrollments that are active at the last
 * second of the range. The renewal report loads expiring enrollments and the same students' paid
 * orders, then leaves the matching to RenewalMatcher.
 */
using System.Linq.Expressions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;

namespace RenraTia.Education;

/// <summary>
/// 教学统计报表的聚合逻辑：老师报酬、班级上座率、续报率。
/// 纯计算、不写库：报表按区间实时算出来，不存表。
/// </summary>
public class EducationReportCalculator(
    IRepository<Lesson, Guid> lessonRepository,
    IRepository<AttendanceRecord, Guid> attendanceRepository,
    IRepository<CourseClass, Guid> classRepository,
    IRepository<ClassEnrollment, Guid> enrollmentRepository,
    IRepository<EnrollmentOrder, Guid> orderRepository,
    IRepository<TeacherPayRate, Guid> rateRepository,
    IRepository<Instructor, Guid> instructorRepository,
    IAsyncQueryableExecuter asyncExecuter) : ITransientDependency
{
    /// <summary>续报宽限天数：报名到期后多少天内重新付费算“续报”。</summary>
    public const int DefaultGraceDays = 30;

    /// <summary>班级上座率低于这个阈值算闲置、计入闲置班级数。</summary>
    public const decimal IdleFillRateThreshold = 30m;

    /// <summary>报酬报表：区间内已点名（已完成）、有老师的课次，按老师折算报酬。没有计价规则的课单价按 0、计入未计价数。</summary>
    public virtual async Task<TeacherPayReportDto> BuildTeacherPayAsync(DateTime start, DateTime endExclusive,
        string? filterText, List<Guid>? classIds = null)
    {
        // Passing a null teacherId takes every teacher, and EvaluateLessonsAsync drops lessons
        // without a teacher, so TeacherId.Value is set for every grouped lesson.
        var evaluated = await EvaluateLessonsAsync(start, endExclusive, null, classIds);
        // The text filter is applied after grouping and only to the teacher name, so teachers are
        // filtered out whole, never individual lessons.
        var filter = filterText?.Trim();

        var items = evaluated
            .GroupBy(x => x.Lesson.TeacherId!.Value)
            .Select(g =>
            {
                // Each lesson carries its own TeacherName, so the row shows the name from the
                // teacher's most recent lesson and falls back to the Guid text when that name is
                // null.
                var latest = g.OrderByDescending(x => x.Lesson.LessonDate).First();

                return new TeacherPayRowDto
                {
                    TeacherId = g.Key,
                    TeacherName = latest.Lesson.TeacherName ?? g.Key.ToString(),
                    LessonCount = g.Count(),
                    TotalHours = Round2(g.Sum(x => x.Hours)),
                    AttendeeCount = g.Sum(x => x.Attendee),
                    PricedLessonCount = g.Count(x => x.Rate != null),
                    UnpricedLessonCount = g.Count(x => x.Rate == null),
                    Amount = Round2(g.Sum(x => x.Amount))
                };
            })
            .Where(x => filter.IsNullOrWhiteSpace() ||
                        x.TeacherName.Contains(filter!, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Amount)
            .ThenBy(x => x.TeacherName, StringComparer.Ordinal)
            .ToList();

        // Totals are summed over the filtered rows, so they match what is listed. EndDate is the
        // inclusive last day, so an endExclusive at midnight of day N+1 is reported as day N.
        return new TeacherPayReportDto
        {
            StartDate = start,
            EndDate = endExclusive.AddDays(-1),
            TeacherCount = items.Count,
            LessonCount = items.Sum(x => x.LessonCount),
            TotalHours = Round2(items.Sum(x => x.TotalHours)),
            AttendeeCount = items.Sum(x => x.AttendeeCount),
            TotalAmount = Round2(items.Sum(x => x.Amount)),
            UnpricedLessonCount = items.Sum(x => x.UnpricedLessonCount),
            Items = items
        };
    }

    /// <summary>某老师区间内的课次明细及每节课的报酬。</summary>
    public virtual async Task<List<TeacherPayLessonRowDto>> BuildTeacherPayDetailAsync(Guid teacherId,
        DateTime start, DateTime endExclusive, List<Guid>? classIds = null)
    {
        // Narrows the lesson query to one teacher and applies no text filter. Rows are sorted
        // newest date first, then by start time within a day.
        var evaluated = await EvaluateLessonsAsync(start, endExclusive, teacherId, classIds);

        return evaluated
            .OrderByDescending(x => x.Lesson.LessonDate)
            .ThenByDescending(x => x.Lesson.StartTime)
            .Select(x => new TeacherPayLessonRowDto
            {
                LessonId = x.Lesson.Id,
                LessonNo = x.Lesson.LessonNo,
                LessonDate = x.Lesson.LessonDate,
                ClassName = x.Lesson.ClassName,
                CourseName = x.Lesson.CourseName,
                Hours = x.Hours,
                AttendeeCount = x.Attendee,
                RateType = x.Rate?.RateType,
                UnitAmount = x.Rate?.Amount,
                Amount = x.Amount,
                IsUnpriced = x.Rate == null
            })
            .ToList();
    }

    /// <summary>
    /// Shared by both pay methods. After the lesson query it runs four lookups (attendance, class
    /// course, rates, titles) and joins them in memory per lesson.
    /// </summary>
    private async Task<List<EvaluatedLesson>> EvaluateLessonsAsync(DateTime start, DateTime endExclusive,
        Guid? teacherId, List<Guid>? classIds = null)
    {
        var lessonQuery = await lessonRepository.GetQueryableAsync();
        var lessons = await asyncExecuter.ToListAsync(lessonQuery
            .Where(l => l.Status == LessonStatus.Completed &&
                        l.TeacherId != null &&
                        l.LessonDate >= start &&
                        l.LessonDate < endExclusive &&
                        (teacherId == null || l.TeacherId == teacherId.Value) &&
                        (classIds == null || classIds.Contains(l.ClassId))));

        // With no lessons, the four follow-up lookups are skipped entirely.
        if (lessons.Count == 0)
        {
            return new List<EvaluatedLesson>();
        }

        // 出勤人次 = 每节课里到课 / 迟到的学员数
        var attendeeMap = await GetAttendeeMapAsync(lessons.Select(x => x.Id).ToList());

        var classCourseMap = await GetClassCourseMapAsync(lessons.Select(x => x.ClassId).ToList());

        var rateMap = await GetRateMapAsync();

        // 全局等级规则（LevelDefaultTeacherId 名下）追加到每位老师的专属规则里，一起交给 TeacherPayRateResolver 选用
        var levelRates = rateMap.GetValueOrDefault(TeacherPayRate.LevelDefaultTeacherId);
        // Level rules are appended after each teacher's own rules, so the resolver sees those
        // first. This changes the lists held in rateMap, which exist only for this call.
        if (levelRates != null)
        {
            foreach (var teacherSpecific in rateMap.Keys.Where(k => k != TeacherPayRate.LevelDefaultTeacherId).ToList())
            {
                rateMap[teacherSpecific].AddRange(levelRates);
            }
        }

        // Titles are looked up once per distinct teacher, not once per lesson.
        var titleMap = await GetInstructorTitleMapAsync(lessons.Select(x => x.TeacherId!.Value).Distinct().ToList());

        return lessons.Select(lesson =>
        {
            // 按课程、课次日期与讲师职称解析计价规则
            var classCourseId = classCourseMap.GetValueOrDefault(lesson.ClassId);
            // A teacher with no own rules is not a key in rateMap and falls back to the level
            // rules, or to an empty list when there are none. A class missing from classCourseMap
            // passes the default Guid as its course id.
            var rate = TeacherPayRateResolver.Resolve(
                rateMap.GetValueOrDefault(lesson.TeacherId!.Value) ?? levelRates ?? new List<TeacherPayRate>(),
                classCourseId,
                lesson.LessonDate,
                titleMap.GetValueOrDefault(lesson.TeacherId.Value));

            var hours = CalcHours(lesson);
            // A lesson with no Present or Late records counts 0 attendees.
            var attendee = attendeeMap.GetValueOrDefault(lesson.Id);

            // A lesson with no resolved rate gets amount 0, and both pay methods count it as
            // unpriced because Rate is null.
            return new EvaluatedLesson(lesson, hours, attendee, rate, rate?.Calculate(hours, attendee) ?? 0);
        }).ToList();
    }

    /// <summary>
    /// 班级上座率报表：上座率 = 截止时点在读人数 / 班级容量。
    ///   - 只看未删除、区间开始时还没结束（或没填结束日期）的班级
    ///   - 在读 = 状态为在读、截止时点落在有效期内（到期日没填的不设上限）的报名
    ///   - 闲置 = 上座率低于阈值
    /// </summary>
    public virtual async Task<ClassFillReportDto> BuildClassFillAsync(DateTime start, DateTime endExclusive,
        string? filterText, List<Guid>? classIds = null)
    {
        // Keeps classes that are not deleted and have no end date or end on or after start.
        var classQuery = await classRepository.GetQueryableAsync();
        var rangeClasses = await asyncExecuter.ToListAsync(classQuery.Where(c => c.Status != ClassStatus.Deleted &&
                                                                                 (c.EndDate == null ||
                                                                                  c.EndDate >= start) &&
                                                                                 (classIds == null ||
                                                                                  classIds.Contains(c.Id))));
        // The text filter runs in memory after loading and matches the class name, class number,
        // course name or teacher name.
        var filter = filterText?.Trim();
        if (!filter.IsNullOrWhiteSpace())
        {
            rangeClasses = rangeClasses.Where(c =>
                c.Name.Contains(filter!, StringComparison.OrdinalIgnoreCase) ||
                c.ClassNo.Contains(filter!, StringComparison.OrdinalIgnoreCase) ||
                c.CourseName.Contains(filter!, StringComparison.OrdinalIgnoreCase) ||
                (c.TeacherName != null && c.TeacherName.Contains(filter!, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        // 在读人数：状态为在读且截止时点仍在有效期内（到期日没填的不设上限）的报名
        var enrollmentQuery = await enrollmentRepository.GetQueryableAsync();
        // The snapshot moment is one second before endExclusive; for a midnight endExclusive that
        // is 23:59:59 of the last day. An enrollment counts only if it is Active and valid at that
        // moment.
        var point = endExclusive.AddSeconds(-1);
        // The count is grouped over all classes, not only rangeClasses; counts for other classes
        // go unused.
        var enrolledCounts = await asyncExecuter.ToListAsync(enrollmentQuery
            .Where(e => e.Status == EnrollmentStatus.Active &&
                        e.ValidFrom <= point &&
                        (e.ValidTo == null || e.ValidTo >= point))
            .GroupBy(e => e.ClassId)
            .Select(g => new { ClassId = g.Key, Count = g.Count() }));
        var enrolledMap = enrolledCounts.ToDictionary(x => x.ClassId, x => x.Count);

        var rows = rangeClasses
            .Select(c =>
            {
                // A class with no counted enrollment gets 0.
                var enrolled = enrolledMap.GetValueOrDefault(c.Id);

                return new ClassFillRowDto
                {
                    ClassId = c.Id,
                    ClassNo = c.ClassNo,
                    ClassName = c.Name,
                    CourseName = c.CourseName,
                    TeacherName = c.TeacherName,
                    Capacity = c.Capacity,
                    EnrolledCount = enrolled,
                    FillRate = c.Capacity <= 0 ? 0 : Round2(enrolled * 100m / c.Capacity),
                    Status = c.Status
                };
            })
            .OrderByDescending(x => x.FillRate)
            .ThenBy(x => x.ClassNo, StringComparer.Ordinal)
            .ToList();

        // The overall rate is weighted by capacity, not averaged per row: classes at 10/10 and
        // 0/30 give 25, not 50.
        var capacityTotal = rows.Sum(x => x.Capacity);
        var enrolledTotal = rows.Sum(x => x.EnrolledCount);

        return new ClassFillReportDto
        {
            StartDate = start,
            EndDate = endExclusive.AddDays(-1),
            ClassCount = rows.Count,
            CapacityTotal = capacityTotal,
            EnrolledTotal = enrolledTotal,
            FillRate = capacityTotal <= 0 ? 0 : Round2(enrolledTotal * 100m / capacityTotal),
            FullClassCount = rows.Count(x => x.FillRate >= 100),
            IdleClassCount = rows.Count(x => x.FillRate < IdleFillRateThreshold),
            Items = rows
        };
    }

    /// <summary>续报报表：区间内到期的报名，学员在宽限期内有新的已付费订单即算续报。</summary>
    public virtual async Task<RenewalReportDto> BuildRenewalAsync(DateTime start, DateTime endExclusive, int graceDays,
        string? filterText, List<Guid>? classIds = null)
    {
        // Header fields are set first so the empty case below can return them without totals.
        var result = new RenewalReportDto
        {
            StartDate = start,
            EndDate = endExclusive.AddDays(-1),
            GraceDays = graceDays
        };

        var enrollmentQuery = await enrollmentRepository.GetQueryableAsync();
        // Expiring means ValidTo falls inside the range and the status is Active or Completed.
        var expired = await asyncExecuter.ToListAsync(enrollmentQuery
            .Where(e => e.ValidTo != null &&
                        e.ValidTo >= start &&
                        e.ValidTo < endExclusive &&
                        (e.Status == EnrollmentStatus.Active || e.Status == EnrollmentStatus.Completed) &&
                        (classIds == null || classIds.Contains(e.ClassId))));
        if (expired.Count == 0)
        {
            return result;
        }

        // windowStart is the earliest ValidTo among them and windowEnd is endExclusive plus
        // graceDays. This only narrows the order query; graceDays is also passed to
        // RenewalMatcher.
        var studentIds = expired.Select(e => e.StudentId).Distinct().ToList();
        var windowStart = expired.Min(e => e.ValidTo!.Value);
        var windowEnd = endExclusive.AddDays(graceDays);

        // The order Items are loaded with the order because their EnrollmentId values are handed
        // to the matcher.
        var orderQuery = await orderRepository.WithDetailsAsync(o => o.Items);
        // Only orders with a positive paid amount that are neither Refunded nor Cancelled are
        // considered.
        var orders = await asyncExecuter.ToListAsync(orderQuery
            .Where(o => studentIds.Contains(o.StudentId) &&
                        o.CreationTime >= windowStart &&
                        o.CreationTime < windowEnd &&
                        o.PaidAmount > 0 &&
                        o.Status != EnrollmentOrderStatus.FullyRefunded &&
                        o.Status != EnrollmentOrderStatus.Closed));

        // Order items without an EnrollmentId are dropped before matching.
        var match = RenewalMatcher.Match(
            expired.Select(e => new RenewalEnrollmentInput(e.Id, e.StudentId, e.ClassId, e.ClassName, e.ValidTo)),
            orders.Select(o => new RenewalOrderInput(o.Id, o.StudentId, o.CreationTime, o.PaidAmount,
                o.Items.Where(i => i.EnrollmentId.HasValue).Select(i => i.EnrollmentId!.Value).ToList())),
            graceDays);
        // RenewedStudents is only tested with Contains, and MatchedOrders values are summed as the
        // renewal amount.
        var renewedStudents = match.RenewedStudents;
        var matchedOrders = match.MatchedOrders;

        result.ExpiredEnrollmentCount = expired.Count;
        result.ExpiredStudentCount = studentIds.Count;
        result.RenewedStudentCount = renewedStudents.Count;
        // The divisor cannot be zero here because expired is non-empty. The rate is per student,
        // so a student with three expiring enrollments counts once.
        result.RenewalRate = Round2(renewedStudents.Count * 100m / studentIds.Count);
        result.RenewalAmount = Round2(matchedOrders.Values.Sum());

        var items = expired
            .GroupBy(e => e.ClassId)
            .Select(g =>
            {
                // A student expiring in two classes appears in both rows, so row student counts
                // can add up to more than the header count.
                var classStudents = g.Select(e => e.StudentId).Distinct().ToList();
                var renewedCount = classStudents.Count(renewedStudents.Contains);

                return new RenewalRowDto
                {
                    ClassId = g.Key,
                    ClassName = g.First().ClassName,
                    ExpiredEnrollmentCount = g.Count(),
                    ExpiredStudentCount = classStudents.Count,
                    RenewedStudentCount = renewedCount,
                    RenewalRate = classStudents.Count == 0 ? 0 : Round2(renewedCount * 100m / classStudents.Count)
                };
            })
            .Where(x => filterText.IsNullOrWhiteSpace() ||
                        x.ClassName.Contains(filterText!.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.ExpiredEnrollmentCount)
            .ThenBy(x => x.ClassName, StringComparer.Ordinal)
            .ToList();

        result.Items = items;
        return result;
    }

    /// <summary>
    /// Present and Late both count as attending. Lessons without such records are left out, and
    /// callers read them as 0.
    /// </summary>
    private async Task<Dictionary<Guid, int>> GetAttendeeMapAsync(List<Guid> lessonIds)
    {
        if (lessonIds.Count == 0)
        {
            return new Dictionary<Guid, int>();
        }

        var attendanceQuery = await attendanceRepository.GetQueryableAsync();
        var attendees = await asyncExecuter.ToListAsync(
            attendanceQuery
                .Where(a => lessonIds.Contains(a.LessonId) &&
                            (a.Status == AttendanceStatus.Present || a.Status == AttendanceStatus.Late))
                .GroupBy(a => a.LessonId)
                .Select(g => new { LessonId = g.Key, Count = g.Count() }));

        return attendees.ToDictionary(x => x.LessonId, x => x.Count);
    }

    /// <summary>
    /// Duplicate class ids are removed before querying. Classes that are not found are absent from
    /// the result.
    /// </summary>
    private async Task<Dictionary<Guid, Guid>> GetClassCourseMapAsync(List<Guid> classIds)
    {
        var ids = classIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, Guid>();
        }

        var classQuery = await classRepository.GetQueryableAsync();
        var classes = await asyncExecuter.ToListAsync(classQuery
            .Where(c => ids.Contains(c.Id))
            .Select(c => new { c.Id, c.CourseId }));

        return classes.ToDictionary(x => x.Id, x => x.CourseId);
    }

    /// <summary>
    /// Loads every rate row without filtering and groups them by TeacherId; the level rules sit
    /// under TeacherPayRate.LevelDefaultTeacherId.
    /// </summary>
    private async Task<Dictionary<Guid, List<TeacherPayRate>>> GetRateMapAsync()
    {
        var rateQuery = await rateRepository.GetQueryableAsync();
        var rates = await asyncExecuter.ToListAsync(rateQuery);

        return rates.GroupBy(x => x.TeacherId).ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>给定老师 Id 集合，查出讲师档案里登记的职称（无讲师档案的老师不在结果里）</summary>
    private async Task<Dictionary<Guid, InstructorTitle>> GetInstructorTitleMapAsync(List<Guid> teacherIds)
    {
        // Instructors without a UserId are excluded. If several share a user, the first loaded
        // title wins, and no sort order is applied.
        var query = await instructorRepository.GetQueryableAsync();
        var instructors = await asyncExecuter.ToListAsync(
            query.Where(i => i.UserId != null && teacherIds.Contains(i.UserId.Value)));

        return instructors
            .Where(i => i.UserId.HasValue)
            .GroupBy(i => i.UserId!.Value)
            .ToDictionary(g => g.Key, g => g.First().Title);
    }

    /// <summary>
    /// Uses only the time of day, so an end time at or before the start gives 0 hours. For example,
    /// 09:00 to 10:45 is 105 minutes, which is 1.75 hours.
    /// </summary>
    private static decimal CalcHours(Lesson lesson)
    {
        var minutes = (lesson.EndTime.ToTimeSpan() - lesson.StartTime.ToTimeSpan()).TotalMinutes;

        return minutes <= 0 ? 0 : Round2((decimal)minutes / 60m);
    }

    private static decimal Round2(decimal value)
    {
        // Midpoints round away from zero, so 2.345 becomes 2.35 instead of the banker's 2.34.
        return decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Per-lesson values computed once and shared by the summary and detail pay reports.
    /// </summary>
    private sealed record EvaluatedLesson(Lesson Lesson, decimal Hours, int Attendee, TeacherPayRate? Rate, decimal Amount);
}
