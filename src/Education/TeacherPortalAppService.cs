/*
 * Answers a logged-in teacher's portal queries by reading lessons, classes, enrollments,
 * attendance, reviews and instructor rows through repositories; each query is built as an
 * IQueryable and run by AsyncExecuter. Lessons and classes are matched on the current user's id
 * from GetTeacherId, while the profile looks up the instructor whose UserId equals that id. Lesson
 * lists go from LoadLessonsAsync, which applies a half-open date range, into MapLessonsAsync,
 * which adds per-lesson counts from three batched queries. GetOverviewAsync runs both for the
 * current week and then calls GetMyClassesAsync for class rows and a summed student count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;

namespace RenraTia.Education
{
    /// <summary>
    /// 授课教师端查询。
    ///
    /// 课次按 <see cref="Lesson.TeacherId"/> 过滤；班级列表按 <see cref="CourseClass.TeacherId"/> 过滤。
    /// </summary>
    [Authorize("RenraTia.InstructorPortal.Access")]
    public class TeacherPortalAppService : RenraTiaAppService, ITeacherPortalAppService
    {
        /// <summary>
        /// The repositories are set once in the constructor and only read afterwards; every query
        /// method asks them for a fresh queryable.
        /// </summary>
        private readonly IRepository<Lesson, Guid> _lessonRepository;
        private readonly IRepository<CourseClass, Guid> _classRepository;
        private readonly IRepository<ClassEnrollment, Guid> _enrollmentRepository;
        private readonly IRepository<LessonReview, Guid> _reviewRepository;
        private readonly IRepository<AttendanceRecord, Guid> _attendanceRepository;
        private readonly IRepository<Instructor, Guid> _instructorRepository;

        public TeacherPortalAppService(
            IRepository<Lesson, Guid> lessonRepository,
            IRepository<CourseClass, Guid> classRepository,
            IRepository<ClassEnrollment, Guid> enrollmentRepository,
            IRepository<LessonReview, Guid> reviewRepository,
            IRepository<AttendanceRecord, Guid> attendanceRepository,
            IRepository<Instructor, Guid> instructorRepository)
        {
            _lessonRepository = lessonRepository;
            _classRepository = classRepository;
            _enrollmentRepository = enrollmentRepository;
            _reviewRepository = reviewRepository;
            _attendanceRepository = attendanceRepository;
            _instructorRepository = instructorRepository;
        }

        /// <summary>我的教师档案；找不到 `Instructor.UserId` 与当前登录用户一致的档案时返回 `IsFiled=false`。</summary>
        public virtual async Task<TeacherProfileDto> GetMyProfileAsync()
        {
            // An anonymous caller gets the same not-on-file result as a user with no matching
            // instructor row, instead of the exception GetTeacherId throws.
            if (CurrentUser.Id == null)
            {
                return new TeacherProfileDto { IsFiled = false };
            }

            var queryable = await _instructorRepository.GetQueryableAsync();
            // If several instructor rows share this UserId, the first one the query returns is
            // used, since no order is applied.
            var instructor = await AsyncExecuter.FirstOrDefaultAsync(
                queryable.Where(i => i.UserId == CurrentUser.Id.Value));

            if (instructor == null)
            {
                return new TeacherProfileDto { IsFiled = false };
            }

            // TitleName is looked up by the numeric value of Title, so a Title whose value is 2
            // reads the key "Instructors:Title:2".
            return new TeacherProfileDto
            {
                IsFiled = true,
                Name = instructor.Name,
                Title = instructor.Title,
                TitleName = L[$"Instructors:Title:{(int)instructor.Title}"].Value,
                SubjectNames = instructor.SubjectNames,
                Phone = instructor.Phone,
                HireDate = instructor.HireDate,
                Status = instructor.Status
            };
        }

        /// <summary>
        /// 首页概览。
        /// 周日按中文习惯视为一周最后一天；
        /// "待课后" = 已结束且状态仍是<see cref="LessonStatus.Scheduled"/>的课次。
        /// </summary>
        public virtual async Task<TeacherOverviewDto> GetOverviewAsync()
        {
            var teacherId = GetTeacherId();
            var today = Clock.Now.Date;

            // 本周：周一起的 7 天。
            var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            // DayOfWeek counts Sunday as 0, so the formula above gives the days since Monday: on a
            // Wednesday (3) it steps back 2 days, on a Sunday (0) it steps back 6. weekEnd is the
            // exclusive bound, the following Monday at midnight.
            var weekEnd = weekStart.AddDays(7);

            // Cancelled lessons are loaded too; the counts below exclude them where they should
            // not count.
            var lessons = await LoadLessonsAsync(teacherId, weekStart, weekEnd);
            var lessonDtos = await MapLessonsAsync(lessons);

            var now = Clock.Now.TimeOfDay;
            // The TimeSpan format "hh\:mm" yields zero-padded 24-hour text such as "09:30". It
            // therefore compares as plain text against EndTimeText, which is formatted the same
            // way.
            var nowText = now.ToString("hh\\:mm");

            // PendingAttendanceCount counts earlier days of this week at any time. A lesson today
            // ending at "10:00" counts once nowText reaches "10:00". PendingReviewCount compares
            // all review rows with distinct active students, so a class of 8 with 6 reviews is
            // pending. TeacherName comes from the login's user name, not from the instructor
            // profile.
            var dto = new TeacherOverviewDto
            {
                TeacherName = CurrentUser.UserName,
                Today = today,
                TodayLessonCount = lessonDtos.Count(x => x.LessonDate.Date == today && x.Status != LessonStatus.Cancelled),
                WeekLessonCount = lessonDtos.Count(x => x.Status != LessonStatus.Cancelled),
                WeekCompletedCount = lessonDtos.Count(x => x.Status == LessonStatus.Completed),
                // 已结束却还没做课后的课次；用结束时间与当前时间比较判定。
                PendingAttendanceCount = lessonDtos.Count(x =>
                    x.Status == LessonStatus.Scheduled &&
                    (x.LessonDate.Date < today || (x.LessonDate.Date == today && x.EndTimeText.CompareTo(nowText) <= 0))),
                // 已上课但仍有学员没提交复盘。
                PendingReviewCount = lessonDtos.Count(x =>
                    x.Status == LessonStatus.Completed && x.ReviewCount < x.StudentCount),
                TodayLessons = lessonDtos
                    .Where(x => x.LessonDate.Date == today)
                    .OrderBy(x => x.StartTimeText)
                    .ToList()
            };

            // The per-class counts are summed, so a student active in two of this teacher's
            // classes is counted twice in StudentCount.
            var classes = await GetMyClassesAsync();
            dto.Classes = classes.ToList();
            dto.StudentCount = classes.Sum(x => x.StudentCount);

            return dto;
        }

        /// <summary>
        /// 课表列表。日期区间由调用方给出；缺省从今天起 7 天；单次最多查 93 天防止全表扫描。<para/>
        /// 查询始终过滤 <see cref="Lesson.TeacherId"/>。
        /// </summary>
        public virtual async Task<IReadOnlyList<TeacherLessonDto>> GetMyLessonsAsync(GetTeacherLessonsInput input)
        {
            var teacherId = GetTeacherId();

            // Time parts are dropped from both ends. With no From the range starts today, and with
            // no To it ends six days later, giving seven days counted inclusively.
            var from = (input.From ?? Clock.Now.Date).Date;
            var to = (input.To ?? from.AddDays(6)).Date;
            // A reversed range is swapped rather than rejected, so From the 10th and To the 3rd
            // becomes the 3rd through the 10th.
            if (to < from)
            {
                (from, to) = (to, from);
            }

            // to 是闭区间；查库用 < to+1 的开区间，避免时/分精度问题。
            if ((to - from).TotalDays > 92)
            {
                // Capping the span at 92 days keeps at most 93 calendar days inclusive. A 120-day
                // request therefore shrinks to from through from+92.
                to = from.AddDays(92);
            }

            // Adding one day turns the inclusive end date into the exclusive bound that
            // LoadLessonsAsync expects.
            var lessons = await LoadLessonsAsync(teacherId, from, to.AddDays(1));

            // Sorting on StartTimeText matches sorting on time because the text is zero-padded.
            return (await MapLessonsAsync(lessons))
                .OrderBy(x => x.LessonDate)
                .ThenBy(x => x.StartTimeText)
                .ToList();
        }

        /// <summary>
        /// 我的班列表，含班级在读人数。<para/>
        /// 学生数按涉及到的班一次性统计，不为单个班发起查询。不做分页。
        /// </summary>
        public virtual async Task<IReadOnlyList<TeacherClassDto>> GetMyClassesAsync()
        {
            var teacherId = GetTeacherId();

            var classQueryable = await _classRepository.GetQueryableAsync();
            // The ClassNo order is kept in the returned list.
            var classes = await AsyncExecuter.ToListAsync(
                classQueryable.Where(x => x.TeacherId == teacherId).OrderBy(x => x.ClassNo));

            // Returning early skips the enrollment query when its id list would be empty.
            if (classes.Count == 0)
            {
                return Array.Empty<TeacherClassDto>();
            }

            var classIds = classes.Select(x => x.Id).ToList();

            var enrollmentQueryable = await _enrollmentRepository.GetQueryableAsync();
            // Only class and student ids are fetched. Counting distinct students per class means
            // rows (A,s1), (A,s1), (A,s2) give class A a count of 2.
            var pairs = await AsyncExecuter.ToListAsync(
                enrollmentQueryable
                    .Where(x => classIds.Contains(x.ClassId) && x.Status == EnrollmentStatus.Active)
                    .Select(x => new { x.ClassId, x.StudentId }));

            var studentCountMap = pairs
                .GroupBy(x => x.ClassId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(x => x.StudentId).Distinct().Count());

            // A class with no active enrollment is missing from the map, and GetValueOrDefault
            // gives it 0.
            return classes
                .Select(x => new TeacherClassDto
                {
                    ClassId = x.Id,
                    ClassNo = x.ClassNo,
                    ClassName = x.Name,
                    CourseName = x.CourseName,
                    TermName = x.TermName,
                    ClassroomName = x.ClassroomName,
                    Status = x.Status,
                    StudentCount = studentCountMap.GetValueOrDefault(x.Id)
                })
                .ToList();
        }

        /// <summary>
        /// The teacher id is simply the logged-in user's id; with no user it throws a
        /// BusinessException with this error code, which stops every method that calls it.
        /// </summary>
        private Guid GetTeacherId()
        {
            if (CurrentUser.Id == null)
            {
                throw new BusinessException("RenraTia:Education:TeacherIdentityRequired");
            }

            return CurrentUser.Id.Value;
        }

        /// <summary>
        /// The range is half-open, [fromInclusive, toExclusive). A lesson at any time on the last
        /// included day is kept as long as toExclusive is the next midnight.
        /// </summary>
        private async Task<List<Lesson>> LoadLessonsAsync(Guid teacherId, DateTime fromInclusive, DateTime toExclusive)
        {
            var queryable = await _lessonRepository.GetQueryableAsync();
            return await AsyncExecuter.ToListAsync(
                queryable
                    .Where(x => x.TeacherId == teacherId && x.LessonDate >= fromInclusive && x.LessonDate < toExclusive)
                    .OrderBy(x => x.LessonDate)
                    .ThenBy(x => x.StartTime));
        }

        /// <summary>批量补齐学生数 / 已签到数 / 提交复盘数，避免 N+1 查询。</summary>
        private async Task<List<TeacherLessonDto>> MapLessonsAsync(IReadOnlyList<Lesson> lessons)
        {
            // An empty input returns a new empty list without any database query.
            if (lessons.Count == 0)
            {
                return new List<TeacherLessonDto>();
            }

            // Class ids are de-duplicated because many lessons share one class, which keeps the
            // Contains filter short.
            var classIds = lessons.Select(x => x.ClassId).Distinct().ToList();
            var lessonIds = lessons.Select(x => x.Id).ToList();

            var enrollmentQueryable = await _enrollmentRepository.GetQueryableAsync();
            var enrollmentPairs = await AsyncExecuter.ToListAsync(
                enrollmentQueryable
                    .Where(x => classIds.Contains(x.ClassId) && x.Status == EnrollmentStatus.Active)
                    .Select(x => new { x.ClassId, x.StudentId }));

            var studentCountMap = enrollmentPairs
                .GroupBy(x => x.ClassId)
                .ToDictionary(g => g.Key, g => g.Select(x => x.StudentId).Distinct().Count());

            var attendanceQueryable = await _attendanceRepository.GetQueryableAsync();
            // One LessonId comes back per Present record, and the grouping counts them. Three
            // Present rows for a lesson give an AttendedCount of 3, and records with other
            // statuses are not counted.
            var attendedLessonIds = await AsyncExecuter.ToListAsync(
                attendanceQueryable
                    .Where(x => lessonIds.Contains(x.LessonId) && x.Status == AttendanceStatus.Present)
                    .Select(x => x.LessonId));

            var attendedMap = attendedLessonIds
                .GroupBy(x => x)
                .ToDictionary(g => g.Key, g => g.Count());

            var reviewQueryable = await _reviewRepository.GetQueryableAsync();
            // Every review row for a lesson counts, whatever student it belongs to.
            var reviewedLessonIds = await AsyncExecuter.ToListAsync(
                reviewQueryable
                    .Where(x => lessonIds.Contains(x.LessonId))
                    .Select(x => x.LessonId));

            var reviewMap = reviewedLessonIds
                .GroupBy(x => x)
                .ToDictionary(g => g.Key, g => g.Count());

            // The output keeps the input lesson order. LessonMinutes is the whole number of
            // minutes from start to end, so 09:00 to 10:30 gives 90. Counts missing from the maps
            // default to 0.
            return lessons.Select(x => new TeacherLessonDto
            {
                LessonId = x.Id,
                LessonNo = x.LessonNo,
                ClassId = x.ClassId,
                ClassName = x.ClassName,
                CourseName = x.CourseName,
                ClassroomName = x.ClassroomName,
                LessonDate = x.LessonDate,
                StartTimeText = x.StartTime.ToString("HH:mm"),
                EndTimeText = x.EndTime.ToString("HH:mm"),
                LessonMinutes = (int)(x.EndTime - x.StartTime).TotalMinutes,
                Status = x.Status,
                IsMakeup = x.IsMakeup,
                StudentCount = studentCountMap.GetValueOrDefault(x.ClassId),
                AttendedCount = attendedMap.GetValueOrDefault(x.Id),
                ReviewCount = reviewMap.GetValueOrDefault(x.Id)
            }).ToList();
        }
    }
}
