/*
 * Serves paged lists, single reads, creation, editing and deletion of courses behind per-action
 * permissions. Each result is a CourseDto carrying the number of classes linked to that course.
 * Create and update first check billing and price input, then look up the subject so its id and
 * title are stored on the course. Creation also draws a course number from the numbering service.
 * Deletion is refused while any class still points at the course. Class counts come from the class
 * repository rather than the course entity, so every read path queries it separately.
 */
using RenraTia.Education;
using RenraTia.Platform.Numbering;
using RenraTia.TextbookInfo;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Education;

/// <summary>
/// 课程 CRUD 服务，含编号生成、学科引用解析、依赖校验。
/// </summary>
public class CourseAppService : RenraTiaAppService, ICourseAppService
{
    private readonly IRepository<Course, Guid> _courseRepository;
    /// <summary>
    /// Classes refer to a course through CourseId, and this repository supplies both the class
    /// counts and the delete check.
    /// </summary>
    private readonly IRepository<CourseClass, Guid> _classRepository;
    private readonly IRepository<Subject, int> _subjectRepository;
    private readonly INumberingService _numberingService;

    public CourseAppService(
        IRepository<Course, Guid> courseRepository,
        IRepository<CourseClass, Guid> classRepository,
        IRepository<Subject, int> subjectRepository,
        INumberingService numberingService)
    {
        _courseRepository = courseRepository;
        _classRepository = classRepository;
        _subjectRepository = subjectRepository;
        _numberingService = numberingService;
    }

    [Authorize("RenraTia.Courses")]
    public virtual async Task<PagedResultDto<CourseDto>> GetListAsync(GetCoursesInput input)
    {
        var queryable = await _courseRepository.GetQueryableAsync();

        // A blank or whitespace-only filter adds no text condition; otherwise a course matches on
        // either its name or its course number.
        if (!string.IsNullOrWhiteSpace(input.FilterText))
        {
            var filter = input.FilterText!;
            queryable = queryable.Where(x =>
                x.Name.Contains(filter) ||
                x.CourseNo.Contains(filter));
        }

        if (input.BillingType.HasValue)
            queryable = queryable.Where(x => x.BillingType == input.BillingType.Value);
        if (input.IsEnabled.HasValue)
            queryable = queryable.Where(x => x.IsEnabled == input.IsEnabled.Value);

        // The count runs on the filtered query before Skip and Take, so totalCount covers every
        // match while courses holds only the current page, newest first.
        var totalCount = await AsyncExecuter.CountAsync(queryable);
        var courses = await AsyncExecuter.ToListAsync(
            queryable.OrderByDescending(x => x.CreationTime)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount));

        // Counts for the whole page come from one grouped query limited to the page's course ids,
        // instead of one count per course.
        var courseIds = courses.Select(x => x.Id).ToList();
        var classQueryable = await _classRepository.GetQueryableAsync();
        var classCounts = await AsyncExecuter.ToListAsync(
            classQueryable.Where(c => courseIds.Contains(c.CourseId))
                .GroupBy(c => c.CourseId)
                .Select(g => new { CourseId = g.Key, Count = g.Count() }));

        // A course with no classes has no group, so GetValueOrDefault gives it 0.
        var countByCourseId = classCounts.ToDictionary(x => x.CourseId, x => x.Count);
        var dtos = courses.Select(x =>
            ToDto(x, countByCourseId.GetValueOrDefault(x.Id)))
            .ToList();

        return new PagedResultDto<CourseDto>(totalCount, dtos);
    }

    [Authorize("RenraTia.Courses")]
    public virtual async Task<CourseDto> GetAsync(Guid id)
    {
        // An unknown id makes GetAsync throw before the class count runs.
        var course = await _courseRepository.GetAsync(id);
        var classCount = await _classRepository.CountAsync(c => c.CourseId == id);
        return ToDto(course, classCount);
    }

    [Authorize("RenraTia.Courses.Create")]
    public virtual async Task<CourseDto> CreateAsync(CreateUpdateCourseInput input)
    {
        // Validation runs before the numbering service is called, so rejected input never reaches
        // NextAsync.
        ValidateInput(input);

        var courseNo = await _numberingService.NextAsync(
            "Course", "CRS", 4, NumberingPeriod.None);

        // An unknown SubjectId does not fail the call; the course is simply saved without a
        // subject.
        var (subjectId, subjectTitle) = await ResolveSubjectAsync(input.SubjectId);

        var course = new Course(
            GuidGenerator.Create(),
            CurrentTenant.Id,
            courseNo,
            input.Name.Trim(),
            input.BillingType,
            input.UnitPrice,
            input.TotalSessions,
            input.SessionMinutes,
            input.ValidityDays,
            subjectId,
            subjectTitle,
            input.Description);

        await _courseRepository.InsertAsync(course, autoSave: true);
        // A course that was just created cannot have classes yet, so the count is 0 without a
        // query.
        return ToDto(course, 0);
    }

    [Authorize("RenraTia.Courses.Edit")]
    public virtual async Task<CourseDto> UpdateAsync(Guid id, CreateUpdateCourseInput input)
    {
        ValidateInput(input);

        var course = await _courseRepository.GetAsync(id);

        var (subjectId, subjectTitle) = await ResolveSubjectAsync(input.SubjectId);

        // Only the update path passes IsEnabled; the creation path does not set it.
        course.Update(
            input.Name.Trim(),
            input.BillingType,
            input.UnitPrice,
            input.TotalSessions,
            input.SessionMinutes,
            input.ValidityDays,
            subjectId,
            subjectTitle,
            input.Description,
            input.IsEnabled);

        await _courseRepository.UpdateAsync(course, autoSave: true);

        // The class count is read after saving because the course entity does not hold it.
        var classCount = await _classRepository.CountAsync(c => c.CourseId == id);
        return ToDto(course, classCount);
    }

    [Authorize("RenraTia.Courses.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        // The course is loaded only so that an unknown id throws before the class check; the
        // entity itself is not used.
        await _courseRepository.GetAsync(id);

        var hasClasses = await _classRepository.AnyAsync(c => c.CourseId == id);
        if (hasClasses)
            throw new UserFriendlyException(L["Courses:ReferencedByClass"]);

        // With autoSave false, the delete is saved when the surrounding unit of work completes.
        await _courseRepository.DeleteAsync(id, autoSave: false);
    }

    private void ValidateInput(CreateUpdateCourseInput input)
    {
        // Session and Package billing need at least one session, so null or 0 is rejected. Any
        // other billing type skips this check and may leave TotalSessions empty.
        if (input.BillingType is CourseBillingType.Session or CourseBillingType.Package)
        {
            if (input.TotalSessions is null or < 1)
                throw new UserFriendlyException(L["Courses:TotalSessionsRequired"]);
        }

        // A price of 0 passes; only negative prices are rejected.
        if (input.UnitPrice < 0)
            throw new UserFriendlyException(L["Courses:InvalidPrice"]);
    }

    private async Task<(int? subjectId, string? subjectTitle)> ResolveSubjectAsync(int? subjectId)
    {
        if (!subjectId.HasValue) return (null, null);

        // FindAsync returns null rather than throwing, so a missing subject becomes (null, null)
        // and the course is stored with no subject id or title.
        var subject = await _subjectRepository.FindAsync(subjectId.Value);
        return subject is null
            ? (null, null)
            : (subject.Id, subject.Title);
    }

    /// <summary>
    /// Entity fields are copied as they are. classCount comes from the caller because each path
    /// obtains it differently: a grouped query, a single count, or 0 for a new course.
    /// </summary>
    private static CourseDto ToDto(Course x, int classCount) => new()
    {
        Id = x.Id,
        TenantId = x.TenantId,
        CourseNo = x.CourseNo,
        Name = x.Name,
        BillingType = x.BillingType,
        UnitPrice = x.UnitPrice,
        TotalSessions = x.TotalSessions,
        SessionMinutes = x.SessionMinutes,
        ValidityDays = x.ValidityDays,
        SubjectId = x.SubjectId,
        SubjectName = x.SubjectName,
        Description = x.Description,
        IsEnabled = x.IsEnabled,
        ClassCount = classCount,
        CreationTime = x.CreationTime
    };
}
