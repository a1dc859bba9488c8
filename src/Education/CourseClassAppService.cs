/*
 * Serves class sections of courses: lists them, returns single sections, and creates, edits,
 * opens, closes and deletes them, and schedules and lists their lessons. The list is first limited by the resolved data scope, then
 * filtered, sorted and paged, and is then joined in memory with one grouped count of active
 * enrolments. Create and update both resolve the optional teacher and term through the private
 * helpers before the entity is built or changed. Each method that returns a section ends by
 * mapping it through ToDto with an active-enrolment count, either queried or known to be zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using RenraTia.Platform.Numbering;
using RenraTia.Platform.Sorting;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace RenraTia.Education;

/// <summary>
/// 开课班级应用服务。
/// 每个班有独立 ClassNo（CLS 编号体系）；状态机见实体 CourseClass；关闭班级会级联结束未结束的选课记录。
/// </summary>
/// <remarks>列表查询按 <see cref="EducationDataScopeProvider"/> 解析的数据权限过滤。</remarks>
public class CourseClassAppService : RenraTiaAppService, ICourseClassAppService
{
    private readonly IRepository<CourseClass, Guid> _classRepository;
    private readonly IRepository<Course, Guid> _courseRepository;
    private readonly IRepository<ClassEnrollment, Guid> _enrollmentRepository;
    private readonly IRepository<IdentityUser, Guid> _userRepository;
    private readonly IRepository<Term, Guid> _termRepository;
    private readonly IRepository<Lesson, Guid> _lessonRepository;
    /// <summary>
    /// Called only by CreateAsync, so a section's number is drawn once and never reassigned on
    /// update.
    /// </summary>
    private readonly INumberingService _numberingService;
    /// <summary>
    /// Used twice: to narrow the list query and to supply a fallback department on create.
    /// </summary>
    private readonly EducationDataScopeProvider _dataScope;

    public CourseClassAppService(
        IRepository<CourseClass, Guid> classRepository,
        IRepository<Course, Guid> courseRepository,
        IRepository<ClassEnrollment, Guid> enrollmentRepository,
        IRepository<IdentityUser, Guid> userRepository,
        IRepository<Term, Guid> termRepository,
        IRepository<Lesson, Guid> lessonRepository,
        INumberingService numberingService,
        EducationDataScopeProvider dataScope)
    {
        _classRepository = classRepository;
        _courseRepository = courseRepository;
        _enrollmentRepository = enrollmentRepository;
        _userRepository = userRepository;
        _termRepository = termRepository;
        _lessonRepository = lessonRepository;
        _numberingService = numberingService;
        _dataScope = dataScope;
    }

    /// <summary>分页查询（支持按关键字 / 课程 / 状态 筛选），含每班在读人数。</summary>
    [Authorize("RenraTia.CourseClasses")]
    public virtual async Task<PagedResultDto<CourseClassDto>> GetListAsync(GetCourseClassesInput input)
    {
        // The scope is applied before any filter, so both the page and totalCount cover only
        // sections the caller may see.
        var query = await _classRepository.GetQueryableAsync();

        // 数据权限过滤
        var scope = await _dataScope.ResolveAsync();
        query = _dataScope.Apply(query, scope);

        // A null or whitespace filter adds no condition; otherwise a row matches when any one of
        // the three text columns contains the text.
        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var filter = input.FilterText;
            query = query.Where(x => x.Name.Contains(filter)
                                  || x.ClassNo.Contains(filter)
                                  || x.CourseName.Contains(filter));
        }
        if (input.CourseId.HasValue)
        {
            query = query.Where(x => x.CourseId == input.CourseId.Value);
        }
        if (input.Status.HasValue)
        {
            query = query.Where(x => x.Status == input.Status.Value);
        }

        // 动态列排序：白名单解析（列名经 Resolve 校验，防 OrderBy 注入）；
        // 无排序时回落 CreationTime 倒序；两种情况都以 Id 作次级排序保证确定性。
        var sorting = ListSorting.Resolve(typeof(CourseClass), input.Sorting);
        var orderedQuery = sorting != null
            ? query.OrderBy(sorting).ThenBy(x => x.Id)
            : query.OrderByDescending(x => x.CreationTime).ThenBy(x => x.Id);

        // Counted on the filtered query before Skip and Take. For example, with 45 matches,
        // SkipCount 20 and MaxResultCount 10, totalCount is 45 while 10 rows come back.
        var totalCount = await AsyncExecuter.CountAsync(query);
        var classes = await AsyncExecuter.ToListAsync(
            orderedQuery
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount));

        // 批量查每班在读人数（单次 GroupBy，避免逐行 Count 触发 N+1）
        var classIds = classes.Select(x => x.Id).ToList();
        // Only Active enrolments are counted, so Applied or Completed ones never raise the number.
        // An empty page gives an empty id list and no groups.
        var enrollmentQuery = await _enrollmentRepository.GetQueryableAsync();
        var countList = await AsyncExecuter.ToListAsync(enrollmentQuery
            .Where(e => classIds.Contains(e.ClassId) && e.Status == EnrollmentStatus.Active)
            .GroupBy(e => e.ClassId)
            .Select(g => new { ClassId = g.Key, Count = g.Count() })
            );
        // Sections with no active enrolment have no entry here, and GetValueOrDefault turns them
        // into 0.
        var countMap = countList.ToDictionary(x => x.ClassId, x => x.Count);

        return new PagedResultDto<CourseClassDto>(
            totalCount,
            classes.Select(x => ToDto(x, countMap.GetValueOrDefault(x.Id))).ToList());
    }

    [Authorize("RenraTia.CourseClasses")]
    public virtual async Task<CourseClassDto> GetAsync(Guid id)
    {
        // ABP's GetAsync throws EntityNotFoundException for an unknown id. The count below uses
        // the same Active-only rule as the list.
        var courseClass = await _classRepository.GetAsync(id);
        var activeCount = await _enrollmentRepository.CountAsync(
            e => e.ClassId == id && e.Status == EnrollmentStatus.Active);
        return ToDto(courseClass, activeCount);
    }

    /// <summary>创建开课班级。教师用户不存在时教师置空。</summary>
    [Authorize("RenraTia.CourseClasses.Create")]
    public virtual async Task<CourseClassDto> CreateAsync(CreateUpdateCourseClassInput input)
    {
        // The course must exist, because its id and name are copied into the new section.
        var course = await _courseRepository.FindAsync(input.CourseId)
            ?? throw new EntityNotFoundException(typeof(Course), input.CourseId);

        var classNo = await _numberingService.NextAsync("CourseClass", "CLS");

        // A missing teacher is dropped silently, while a missing or archived term throws. A bad
        // term id therefore aborts creation, but a bad teacher id does not.
        var (teacherId, teacherName) = await ResolveTeacherAsync(input.TeacherId);
        var (termId, termName) = await ResolveTermAsync(input.TermId);

        // 冗余课程名（事实快照，避免后续查询关联课程）
        var courseClass = new CourseClass(
            GuidGenerator.Create(), CurrentTenant.Id, classNo,
            course.Id, course.Name, input.Name.Trim(),
            // 学期模式优先；无学期时回退手填文本（存量兼容）
            termId.HasValue ? termName : input.TermName,
            input.Capacity, input.ClassroomName, teacherId, teacherName,
            input.StartDate, input.EndDate, input.Remark,
            // 未传系部时回退默认系部
            input.DepartmentId ?? await _dataScope.DefaultDepartmentIdAsync());
        // The term id is stored only through SetTerm; the name goes to both the constructor and
        // this call.
        courseClass.SetTerm(termId, termId.HasValue ? termName : null);

        await _classRepository.InsertAsync(courseClass);
        // A newly inserted section has no enrolments, so no count query is needed.
        return ToDto(courseClass, 0);
    }

    /// <summary>更新班级信息。已关闭的班级只读。</summary>
    [Authorize("RenraTia.CourseClasses.Edit")]
    public virtual async Task<CourseClassDto> UpdateAsync(Guid id, CreateUpdateCourseClassInput input)
    {
        var courseClass = await _classRepository.GetAsync(id);
        // This check runs before teacher and term are resolved, so a closed section is rejected
        // whatever the input holds.
        if (courseClass.Status == ClassStatus.Closed)
        {
            throw new UserFriendlyException(L["Classes:ClosedCannotEdit"]);
        }

        var (teacherId, teacherName) = await ResolveTeacherAsync(input.TeacherId);
        var (termId, termName) = await ResolveTermAsync(input.TermId);
        // Update is given no course id, so input.CourseId has no effect here; a section stays on
        // the course it was created with.
        courseClass.Update(input.Name.Trim(), input.TermName, input.Capacity,
            input.ClassroomName, teacherId, teacherName,
            input.StartDate, input.EndDate, input.Remark);
        // Called with the term's own name when a term id is given, otherwise with a null id and
        // name, after Update has received input.TermName.
        courseClass.SetTerm(termId, termId.HasValue ? termName : null);
        // Unlike CreateAsync, a missing DepartmentId keeps the current department instead of
        // falling back to the default.
        if (input.DepartmentId.HasValue)
        {
            courseClass.SetDepartment(input.DepartmentId);
        }
        await _classRepository.UpdateAsync(courseClass);

        var activeCount = await _enrollmentRepository.CountAsync(
            e => e.ClassId == id && e.Status == EnrollmentStatus.Active);
        return ToDto(courseClass, activeCount);
    }

    [Authorize("RenraTia.CourseClasses.Edit")]
    public virtual async Task<CourseClassDto> OpenAsync(Guid id)
    {
        var courseClass = await _classRepository.GetAsync(id);
        // The entity's Open method decides which states may be opened.
        courseClass.Open();
        await _classRepository.UpdateAsync(courseClass);

        var activeCount = await _enrollmentRepository.CountAsync(
            e => e.ClassId == id && e.Status == EnrollmentStatus.Active);
        return ToDto(courseClass, activeCount);
    }

    /// <summary>关闭班级：级联结束该班未结束的选课记录。</summary>
    [Authorize("RenraTia.CourseClasses.Edit")]
    public virtual async Task<CourseClassDto> CloseAsync(Guid id)
    {
        var courseClass = await _classRepository.GetAsync(id);
        // Close runs before any enrolment is loaded, so if the entity refuses to close, no
        // enrolment is touched.
        courseClass.Close();

        // 级联：该班在读 / 已申请的选课记录一并结束
        var enrollmentQuery = await _enrollmentRepository.GetQueryableAsync();
        // Both Active and Applied records are completed. For example, with 3 active, 2 applied and
        // 1 already completed record, the 5 open ones are completed.
        var openEnrollments = await AsyncExecuter.ToListAsync(enrollmentQuery
            .Where(e => e.ClassId == id
                        && (e.Status == EnrollmentStatus.Active || e.Status == EnrollmentStatus.Applied)));
        foreach (var enrollment in openEnrollments)
        {
            enrollment.Complete();
        }

        await _classRepository.UpdateAsync(courseClass);
        // Zero is returned because every Active enrolment of this section has just been completed.
        return ToDto(courseClass, 0);
    }

    [Authorize("RenraTia.CourseClasses.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        var courseClass = await _classRepository.GetAsync(id);
        // Only a section still in Preparing can be deleted; Open and Closed sections are refused.
        if (courseClass.Status != ClassStatus.Preparing)
        {
            throw new UserFriendlyException(L["Classes:OnlyPreparingCanBeDeleted"]);
        }

        // An enrolment in any status blocks deletion, including a completed one.
        var hasEnrollment = await _enrollmentRepository.AnyAsync(e => e.ClassId == id);
        if (hasEnrollment)
        {
            throw new UserFriendlyException(L["Classes:HasEnrollments"]);
        }

        await _classRepository.DeleteAsync(courseClass);
    }

    /// <summary>班级课次表，按上课日期与开始时间排序。</summary>
    [Authorize("RenraTia.CourseClasses")]
    public virtual async Task<ListResultDto<LessonDto>> GetLessonsAsync(Guid id)
    {
        await _classRepository.GetAsync(id);
        var lessons = await AsyncExecuter.ToListAsync((await _lessonRepository.GetQueryableAsync())
            .Where(x => x.ClassId == id).OrderBy(x => x.LessonDate).ThenBy(x => x.StartTime));
        return new ListResultDto<LessonDto>(lessons.Select(ToDto).ToList());
    }

    /// <summary>排课：每个日期一节课，时间相同；未指定教师时沿用班级教师。课次号 = 班级编号-序号。</summary>
    [Authorize("RenraTia.CourseClasses.Edit")]
    public virtual async Task<ListResultDto<LessonDto>> AddLessonsAsync(Guid id, AddLessonsInput input)
    {
        var courseClass = await _classRepository.GetAsync(id);
        if (courseClass.Status == ClassStatus.Closed)
        {
            throw new UserFriendlyException(L["Classes:ClosedCannotEdit"]);
        }
        if (input.EndTime <= input.StartTime)
        {
            throw new BusinessException("RenraTia:Education:LessonTimeInvalid");
        }

        var (teacherId, teacherName) = input.TeacherId.HasValue
            ? await ResolveTeacherAsync(input.TeacherId)
            : (courseClass.TeacherId, courseClass.TeacherName);
        var count = await _lessonRepository.CountAsync(x => x.ClassId == id);
        var lessons = input.LessonDates.Order().Select(date => new Lesson(
            GuidGenerator.Create(), CurrentTenant.Id, courseClass, $"{courseClass.ClassNo}-{++count:00}",
            date, input.StartTime, input.EndTime, teacherId, teacherName)).ToList();
        await _lessonRepository.InsertManyAsync(lessons, autoSave: true);
        return new ListResultDto<LessonDto>(lessons.Select(ToDto).ToList());
    }

    /// <summary>按用户 Id 查找教师，返回 Id 与用户名快照；未找到时返回空。</summary>
    private async Task<(Guid? Id, string? Name)> ResolveTeacherAsync(Guid? teacherId)
    {
        // A null id means the section has no teacher.
        if (!teacherId.HasValue)
        {
            return (null, null);
        }

        var user = await _userRepository.FindAsync(teacherId.Value);
        // The snapshot name is the user's UserName. An unknown id yields (null, null) instead of
        // an error.
        return user == null ? (null, null) : (user.Id, user.UserName);
    }

    /// <summary>校验学期存在且未归档并返回（归档学期只读 = 不可新关联）。</summary>
    private async Task<(Guid? Id, string? Name)> ResolveTermAsync(Guid? termId)
    {
        if (!termId.HasValue)
        {
            return (null, null);
        }
        var term = await _termRepository.FindAsync(termId.Value)
            ?? throw new EntityNotFoundException(typeof(Term), termId.Value);
        // Archived terms are refused on update too, even when the section already has that term,
        // because UpdateAsync resolves input.TermId again.
        if (term.Status == TermStatus.Archived)
        {
            throw new BusinessException("RenraTia:TermArchivedReadOnly").WithData("name", term.Name);
        }
        return (term.Id, term.Name);
    }

    /// <summary>
    /// Copies entity fields one to one; the active count is not read from the entity but passed in
    /// by each caller.
    /// </summary>
    private static CourseClassDto ToDto(CourseClass x, int activeCount) => new()
    {
        Id = x.Id,
        TenantId = x.TenantId,
        ClassNo = x.ClassNo,
        CourseId = x.CourseId,
        CourseName = x.CourseName,
        Name = x.Name,
        TermName = x.TermName,
        TermId = x.TermId,
        Capacity = x.Capacity,
        ClassroomName = x.ClassroomName,
        TeacherId = x.TeacherId,
        TeacherName = x.TeacherName,
        StartDate = x.StartDate,
        EndDate = x.EndDate,
        Status = x.Status,
        DepartmentId = x.DepartmentId,
        Remark = x.Remark,
        ActiveEnrollmentCount = activeCount,
        CreationTime = x.CreationTime,
    };

    private static LessonDto ToDto(Lesson x) => new()
    {
        Id = x.Id,
        ClassId = x.ClassId,
        LessonNo = x.LessonNo,
        LessonDate = x.LessonDate,
        StartTimeText = x.StartTime.ToString("HH:mm"),
        EndTimeText = x.EndTime.ToString("HH:mm"),
        TeacherId = x.TeacherId,
        TeacherName = x.TeacherName,
        ClassroomName = x.ClassroomName,
        Status = x.Status,
    };
}
