/*
 * Serves a lesson's attendance roster, records submitted attendance with the resulting deductions,
 * and pages stored attendance records. Both the roster read and the submit first load the lesson
 * and pass it through EnsureLessonAccessAsync, which admits holders of the manage permission or
 * the lesson's own teacher. Submitting validates the items, asks the resolved consumption rules
 * what each status costs, and writes an attendance record per student. When the rules call for a
 * deduction it also updates the enrollment balance and writes a consumption log, then completes
 * the lesson. The record list applies the caller's data scope before any user filters and then
 * pages the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Education
{
    /// <summary>
    /// Every method needs this permission; SubmitAsync also needs the submit permission on top of
    /// it.
    /// </summary>
    [Authorize("RenraTia.Attendances")]
    public class AttendanceAppService : RenraTiaAppService, IAttendanceAppService
    {
        private readonly IRepository<Lesson, Guid> _lessonRepository;
        private readonly IRepository<AttendanceRecord, Guid> _attendanceRepository;
        private readonly IRepository<ConsumptionLog, Guid> _consumptionRepository;
        private readonly IRepository<ClassEnrollment, Guid> _enrollmentRepository;
        private readonly IRepository<Course, Guid> _courseRepository;
        private readonly IRepository<CourseClass, Guid> _classRepository;
        private readonly IRepository<Term, Guid> _termRepository;
        /// <summary>
        /// Resolved once per submit; its Evaluate result sets what each student is charged.
        /// </summary>
        private readonly IConsumptionPolicy _policy;
        private readonly EducationDataScopeProvider _dataScope;

        public AttendanceAppService(
            IRepository<Lesson, Guid> lessonRepository,
            IRepository<AttendanceRecord, Guid> attendanceRepository,
            IRepository<ConsumptionLog, Guid> consumptionRepository,
            IRepository<ClassEnrollment, Guid> enrollmentRepository,
            IRepository<Course, Guid> courseRepository,
            IRepository<CourseClass, Guid> classRepository,
            IRepository<Term, Guid> termRepository,
            IConsumptionPolicy policy,
            EducationDataScopeProvider dataScope)
        {
            _lessonRepository = lessonRepository;
            _attendanceRepository = attendanceRepository;
            _consumptionRepository = consumptionRepository;
            _enrollmentRepository = enrollmentRepository;
            _courseRepository = courseRepository;
            _classRepository = classRepository;
            _termRepository = termRepository;
            _policy = policy;
            _dataScope = dataScope;
        }

        /// <summary>
        /// Builds the roster from current studying enrollments rather than from stored records, so
        /// an enrolled student with no record yet still appears.
        /// </summary>
        public virtual async Task<LessonAttendanceDto> GetLessonAttendanceAsync(Guid lessonId)
        {
            var lesson = await _lessonRepository.GetAsync(lessonId);
            await EnsureLessonAccessAsync(lesson);
            var dto = MapLesson(lesson);

            var enrollments = await _enrollmentRepository.GetListAsync(
                x => x.ClassId == lesson.ClassId && x.Status == EnrollmentStatus.Studying);
            // Keyed by student, so a lesson may hold at most one record per student; ToDictionary
            // throws on a repeat.
            var records = (await _attendanceRepository.GetListAsync(x => x.LessonId == lessonId))
                .ToDictionary(x => x.StudentId);

            foreach (var e in enrollments.OrderBy(x => x.StudentName))
            {
                // When no record exists, r stays null: RecordedStatus and Remark come out null and
                // both consumed values come out zero.
                records.TryGetValue(e.StudentId, out var r);
                // Session balance is shown only for Count and Mixed billing, and amount balance
                // only for Recharge, so a Mixed enrollment shows sessions but never an amount.
                dto.Roster.Add(new AttendanceRosterItemDto
                {
                    StudentId = e.StudentId,
                    StudentName = e.StudentName,
                    EnrollmentId = e.Id,
                    RemainingSessions = e.BillingType is CourseBillingType.Count or CourseBillingType.Mixed
                        ? e.RemainingSessions : null,
                    RemainingAmount = e.BillingType == CourseBillingType.Recharge
                        ? e.RemainingAmount : null,
                    RecordedStatus = r?.Status,
                    ConsumedSessions = r?.ConsumedSessions ?? 0,
                    ConsumedAmount = r?.ConsumedAmount ?? 0m,
                    Remark = r?.Remark
                });
            }
            return dto;
        }

        [Authorize("RenraTia.Attendances.Submit")]
        public virtual async Task<AttendanceSubmitResultDto> SubmitAsync(AttendanceSubmitInput input)
        {
            // All three input checks run before any repository call. Duplicates are rejected, so
            // each student can be charged only once per submit.
            if (input.Items == null || input.Items.Count == 0)
                throw new BusinessException("RenraTia:Education:EmptyAttendanceItems");
            if (input.Items.Count > 200)
                throw new BusinessException("RenraTia:Education:TooManyAttendanceItems")
                    .WithData("max", 200);
            if (input.Items.GroupBy(x => x.StudentId).Any(g => g.Count() > 1))
                throw new BusinessException("RenraTia:Education:AttendanceDuplicateStudent");

            var lesson = await _lessonRepository.GetAsync(input.LessonId);
            await EnsureLessonAccessAsync(lesson);
            // Only a lesson still in Pending status accepts attendance.
            if (lesson.Status != LessonStatus.Pending)
                throw new BusinessException("RenraTia:Education:LessonNotPending")
                    .WithData("lessonNo", lesson.LessonNo)
                    .WithData("status", lesson.Status.ToString());

            var enrollmentList = await _enrollmentRepository.GetListAsync(
                x => x.ClassId == lesson.ClassId && x.Status == EnrollmentStatus.Studying);
            // Keyed by student, so each student may have only one studying enrollment in the
            // class; ToDictionary throws on a repeat.
            var enrollments = enrollmentList.ToDictionary(x => x.StudentId);

            var rules = await _policy.ResolveAsync();
            var klass = await _classRepository.GetAsync(lesson.ClassId);
            if (klass.TermId.HasValue)
            {
                // The archived-term block applies only when the lesson's start (date plus start
                // time) lies after Clock.Now. A lesson that has already started passes even when
                // its term is archived.
                var startsAt = lesson.LessonDate.Add(lesson.StartTime.ToTimeSpan());
                if (startsAt > Clock.Now)
                {
                    var term = await _termRepository.FindAsync(klass.TermId.Value);
                    if (term != null && term.Status == TermStatus.Archived)
                        throw new BusinessException("RenraTia:TermArchivedReadOnly")
                            .WithData("name", term.Name);
                }
            }
            var course = await _courseRepository.GetAsync(klass.CourseId);
            // Lesson length passed to the rules, e.g. 09:00 to 10:30 gives 90 minutes.
            var lessonMinutes = (int)(lesson.EndTime - lesson.StartTime).TotalMinutes;

            var result = new AttendanceSubmitResultDto { LessonId = lesson.Id, LessonNo = lesson.LessonNo };

            foreach (var item in input.Items)
            {
                // A student who has no studying enrollment in this class stops the whole submit at
                // that item, even if earlier items have already been inserted in this call.
                if (!enrollments.TryGetValue(item.StudentId, out var enrollment))
                    throw new BusinessException("RenraTia:Education:StudentNotEnrolled")
                        .WithData("studentId", item.StudentId)
                        .WithData("className", lesson.ClassName);

                // The decision carries Sessions, Amount and a Consume flag; the record stores the
                // sessions and amount whatever the flag says.
                var decision = rules.Evaluate(item.Status, lessonMinutes, enrollment.BillingType, course.UnitPrice);

                // Record copies the lesson date, class name and student name at the time of
                // submit, so later list queries can filter and sort without joins.
                var record = new AttendanceRecord(
                    GuidGenerator.Create(), CurrentTenant.Id, lesson.Id,
                    lesson.LessonDate, lesson.ClassId, lesson.ClassName,
                    enrollment.StudentId, enrollment.StudentName, enrollment.Id,
                    item.Status, decision.Sessions, decision.Amount, item.Remark);
                await _attendanceRepository.InsertAsync(record);

                if (decision.Consume)
                {
                    // Consume runs before the log is built, so the remaining balances read for the
                    // log are the values after this deduction.
                    enrollment.Consume(decision.Sessions, decision.Amount);
                    await _enrollmentRepository.UpdateAsync(enrollment);

                    // Deductions are logged as negatives, e.g. 1 session and 0 amount become -1
                    // and 0. Makeup attendance gets its own log type and every other consuming
                    // status gets the regular one.
                    var log = new ConsumptionLog(
                        GuidGenerator.Create(), CurrentTenant.Id,
                        enrollment.Id, enrollment.StudentId, enrollment.StudentName,
                        enrollment.ClassId, enrollment.ClassName,
                        lesson.Id, lesson.LessonNo,
                        item.Status == AttendanceStatus.Makeup
                            ? ConsumptionLogType.MakeupConsume
                            : ConsumptionLogType.AttendanceConsume,
                        -decision.Sessions, -decision.Amount,
                        enrollment.RemainingSessions, enrollment.RemainingAmount);
                    await _consumptionRepository.InsertAsync(log);
                }

                // A status outside these four cases adds to no per-status count and shows only in
                // TotalCount.
                switch (item.Status)
                {
                    case AttendanceStatus.Attended: result.AttendedCount++; break;
                    case AttendanceStatus.Absent: result.AbsentCount++; break;
                    case AttendanceStatus.Leave: result.LeaveCount++; break;
                    case AttendanceStatus.Makeup: result.MakeupCount++; break;
                }
                // Totals add each decision whether or not Consume was set.
                result.TotalConsumedSessions += decision.Sessions;
                result.TotalConsumedAmount += decision.Amount;
            }

            result.TotalCount = input.Items.Count;
            // Completion happens only after every item is processed without an exception.
            lesson.Complete();
            await _lessonRepository.UpdateAsync(lesson);
            return result;
        }

        private async Task EnsureLessonAccessAsync(Lesson lesson)
        {
            // Holders of the manage permission reach any lesson; everyone else must be the
            // lesson's assigned teacher.
            if (await AuthorizationService.IsGrantedAsync("RenraTia.Attendances.Manage")) return;
            // A lesson with no teacher assigned is reachable only through the manage permission.
            if (lesson.TeacherId.HasValue && lesson.TeacherId == CurrentUser.Id) return;
            throw new BusinessException("RenraTia:Education:NotYourLesson")
                .WithData("lessonNo", lesson.LessonNo);
        }

        /// <summary>
        /// Same minute arithmetic as SubmitAsync, so the roster shows the length the rules are
        /// evaluated with. Roster starts empty and the caller fills it.
        /// </summary>
        private static LessonAttendanceDto MapLesson(Lesson lesson) => new()
        {
            Id = lesson.Id,
            LessonNo = lesson.LessonNo,
            ClassId = lesson.ClassId,
            ClassName = lesson.ClassName,
            CourseName = lesson.CourseName,
            TeacherId = lesson.TeacherId,
            TeacherName = lesson.TeacherName,
            LessonDate = lesson.LessonDate,
            StartTimeText = lesson.StartTime.ToString("HH:mm"),
            EndTimeText = lesson.EndTime.ToString("HH:mm"),
            LessonMinutes = (int)(lesson.EndTime - lesson.StartTime).TotalMinutes,
            Status = lesson.Status,
            Roster = new List<AttendanceRosterItemDto>()
        };

        public virtual async Task<PagedResultDto<AttendanceRecordDto>> GetRecordListAsync(GetAttendanceRecordsInput input)
        {
            var query = await _attendanceRepository.GetQueryableAsync();
            // A null scope means no student restriction. Otherwise only records for the returned
            // students remain, even if the caller passes another StudentId.
            var scopedStudentIds = await _dataScope.ScopedStudentIdsAsync(await _dataScope.ResolveAsync());
            if (scopedStudentIds != null)
                query = query.Where(x => scopedStudentIds.Contains(x.StudentId));
            // From and To compare against date parts and both ends are inclusive. A null filter
            // value leaves that condition out.
            query = query
                .WhereIf(input.LessonId.HasValue, x => x.LessonId == input.LessonId)
                .WhereIf(input.ClassId.HasValue, x => x.ClassId == input.ClassId)
                .WhereIf(input.StudentId.HasValue, x => x.StudentId == input.StudentId)
                .WhereIf(input.Status.HasValue, x => x.Status == input.Status)
                .WhereIf(input.From.HasValue, x => x.LessonDate >= input.From.Value.Date)
                .WhereIf(input.To.HasValue, x => x.LessonDate <= input.To.Value.Date);

            // Total is counted over the filtered query before paging, so it reports all matches,
            // not the page size.
            var total = await AsyncExecuter.CountAsync(query);
            // A zero or negative page size falls back to 20 and a negative skip to 0; no upper cap
            // is applied here.
            var maxResultCount = input.MaxResultCount <= 0 ? 20 : input.MaxResultCount;
            var skipCount = input.SkipCount < 0 ? 0 : input.SkipCount;
            // Newest lesson dates come first, then class and student names, so paging stays stable
            // across rows that share a date.
            var records = await AsyncExecuter.ToListAsync(
                query
                    .OrderByDescending(x => x.LessonDate)
                    .ThenBy(x => x.ClassName)
                    .ThenBy(x => x.StudentName)
                    .Skip(skipCount)
                    .Take(maxResultCount));

            // Lesson numbers are fetched only for the lessons on this page, with one query instead
            // of one per row.
            var lessonIds = records.Select(x => x.LessonId).Distinct().ToList();
            var lessons = (await _lessonRepository.GetListAsync(x => lessonIds.Contains(x.Id)))
                .ToDictionary(x => x.Id, x => x.LessonNo);

            // A record whose lesson is no longer found gets an empty LessonNo instead of failing
            // the page.
            return new PagedResultDto<AttendanceRecordDto>(
                total,
                records.Select(x => new AttendanceRecordDto
                {
                    Id = x.Id,
                    LessonId = x.LessonId,
                    LessonNo = lessons.GetValueOrDefault(x.LessonId) ?? string.Empty,
                    LessonDate = x.LessonDate,
                    ClassId = x.ClassId,
                    ClassName = x.ClassName,
                    StudentId = x.StudentId,
                    StudentName = x.StudentName,
                    EnrollmentId = x.EnrollmentId,
                    Status = x.Status,
                    ConsumedSessions = x.ConsumedSessions,
                    ConsumedAmount = x.ConsumedAmount,
                    Remark = x.Remark
                }).ToList());
        }
    }
}
