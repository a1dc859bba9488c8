/*
 * Manages stored teacher pay rates for staff who hold the TeacherPay permission, and picks the
 * rate that applies to a teacher on a given day. Create and update first pass through
 * ResolveNamesAsync, which checks the input and fills in the teacher and course display names.
 * Only then is the entity built or changed and saved at once. GetEffectiveAsync loads the
 * candidate rows and the teacher's instructor title, then hands both to TeacherPayRateResolver, a
 * pure in-memory function that ranks the candidates. Every path returns data through ToDto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace RenraTia.Education;

public class TeacherPayRateAppService :
    RenraTiaAppService,
    ITeacherPayRateAppService
{
    private readonly IRepository<TeacherPayRate, Guid> _rateRepository;
    private readonly IRepository<Course, Guid> _courseRepository;
    private readonly IRepository<IdentityUser, Guid> _userRepository;
    /// <summary>
    /// Holds instructor records, matched to a teacher through Instructor.UserId. This is the same
    /// Guid as the identity user that TeacherId refers to.
    /// </summary>
    private readonly IRepository<Instructor, Guid> _instructorRepository;

    public TeacherPayRateAppService(
        IRepository<TeacherPayRate, Guid> rateRepository,
        IRepository<Course, Guid> courseRepository,
        IRepository<IdentityUser, Guid> userRepository,
        IRepository<Instructor, Guid> instructorRepository)
    {
        _rateRepository = rateRepository;
        _courseRepository = courseRepository;
        _userRepository = userRepository;
        _instructorRepository = instructorRepository;
    }

    [Authorize("RenraTia.EducationReports.TeacherPay")]
    public virtual async Task<PagedResultDto<TeacherPayRateDto>> GetListAsync(GetTeacherPayRatesInput input)
    {
        var query = await _rateRepository.GetQueryableAsync();

        // The filters are combined with AND, and any filter left unset is skipped.
        if (input.TeacherId.HasValue)
        {
            query = query.Where(x => x.TeacherId == input.TeacherId.Value);
        }

        if (input.CourseId.HasValue)
        {
            query = query.Where(x => x.CourseId == input.CourseId.Value);
        }

        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var filter = input.FilterText.Trim();
            query = query.Where(x =>
                x.TeacherName.Contains(filter) ||
                (x.CourseName != null && x.CourseName.Contains(filter)));
        }

        // The count is taken before paging, so totalCount covers every match and not just the page
        // returned.
        var totalCount = await AsyncExecuter.CountAsync(query);
        // Rates are sorted by teacher name and then by newest EffectiveFrom before Skip/Take. This
        // keeps page boundaries stable and puts each teacher's latest rate first.
        var items = await AsyncExecuter.ToListAsync(
            query.OrderBy(x => x.TeacherName)
                .ThenByDescending(x => x.EffectiveFrom)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount));

        return new PagedResultDto<TeacherPayRateDto>(
            totalCount,
            items.Select(ToDto).ToList());
    }

    [Authorize("RenraTia.EducationReports.TeacherPay")]
    public virtual async Task<TeacherPayRateDto> GetAsync(Guid id)
    {
        // When the id does not exist, the repository GetAsync throws EntityNotFoundException
        // rather than returning null.
        var rate = await _rateRepository.GetAsync(id);
        return ToDto(rate);
    }

    [Authorize("RenraTia.EducationReports.TeacherPay")]
    public virtual async Task<TeacherPayRateDto> CreateAsync(CreateUpdateTeacherPayRateInput input)
    {
        // Name resolution also validates the input, so bad input throws before any entity is built
        // or inserted.
        var (teacherName, courseName) = await ResolveNamesAsync(input);

        var rate = new TeacherPayRate(
            GuidGenerator.Create(),
            CurrentTenant.Id,
            input.TeacherId,
            teacherName,
            input.CourseId,
            courseName,
            input.RateType,
            input.Amount,
            input.EffectiveFrom,
            input.Remark,
            instructorTitle: input.InstructorTitle);

        await _rateRepository.InsertAsync(rate, autoSave: true);
        return ToDto(rate);
    }

    [Authorize("RenraTia.EducationReports.TeacherPay")]
    public virtual async Task<TeacherPayRateDto> UpdateAsync(Guid id, CreateUpdateTeacherPayRateInput input)
    {
        var rate = await _rateRepository.GetAsync(id);

        // Names are resolved again on every update. If a changed teacher or course comes without
        // names, the stored names are looked up afresh instead of keeping the old ones.
        var (teacherName, courseName) = await ResolveNamesAsync(input);
        rate.Update(
            input.TeacherId,
            teacherName,
            input.CourseId,
            courseName,
            input.RateType,
            input.Amount,
            input.EffectiveFrom,
            input.Remark,
            instructorTitle: input.InstructorTitle);

        await _rateRepository.UpdateAsync(rate, autoSave: true);
        return ToDto(rate);
    }

    [Authorize("RenraTia.EducationReports.TeacherPay")]
    public virtual async Task DeleteAsync(Guid id)
    {
        await _rateRepository.DeleteAsync(id);
    }

    [Authorize("RenraTia.EducationReports.TeacherPay")]
    public virtual async Task<TeacherPayRateDto?> GetEffectiveAsync(Guid teacherId, Guid? courseId, DateTime onDate)
    {
        // The time of day is dropped. A rate effective from midnight of that date therefore counts
        // even when onDate is mid-afternoon.
        var day = onDate.Date;
        var query = await _rateRepository.GetQueryableAsync();
        // Only this teacher's rows and all grade-default rows are loaded. Choosing by course,
        // default and title is left to the resolver.
        var candidates = await AsyncExecuter.ToListAsync(
            query.Where(x => (x.TeacherId == teacherId || x.TeacherId == TeacherPayRate.LevelDefaultTeacherId) &&
                             x.EffectiveFrom <= day));

        // When the teacher has no instructor record, the title is null and the grade-default
        // fallback is skipped.
        var instructorTitle = await ResolveInstructorTitleAsync(teacherId);
        var rate = TeacherPayRateResolver.Resolve(candidates, courseId, day, instructorTitle);
        return rate == null ? null : ToDto(rate);
    }

    private async Task<(string TeacherName, string? CourseName)> ResolveNamesAsync(CreateUpdateTeacherPayRateInput input)
    {
        // The LevelDefaultTeacherId sentinel marks a grade default. Such a rate must carry an
        // instructor title and must not carry a course.
        if (input.TeacherId == TeacherPayRate.LevelDefaultTeacherId)
        {
            if (!input.InstructorTitle.HasValue)
            {
                throw new UserFriendlyException(
                    L["Instructors:TitleRequiredForLevelRate"],
                    logLevel: LogLevel.Warning);
            }

            if (input.CourseId.HasValue)
            {
                throw new UserFriendlyException(
                    L["Instructors:LevelRateNoCourse"],
                    logLevel: LogLevel.Warning);
            }

            // Grade defaults are stored with an empty teacher name and no course name.
            return (string.Empty, null);
        }

        // A teacher name supplied by the caller is used as given. The user's UserName is looked up
        // only when that name is blank, and a missing user throws.
        var teacherName = input.TeacherName;
        if (teacherName.IsNullOrWhiteSpace())
        {
            var teacher = await _userRepository.FindAsync(input.TeacherId);
            if (teacher == null)
                throw new EntityNotFoundException(typeof(IdentityUser), input.TeacherId);
            teacherName = teacher.UserName;
        }

        var courseName = input.CourseName;
        // The course name is looked up only when a course id is given and no name was supplied.
        // Without a course id, any supplied CourseName is kept unchanged.
        if (input.CourseId.HasValue && courseName.IsNullOrWhiteSpace())
        {
            var course = await _courseRepository.FindAsync(input.CourseId.Value);
            if (course == null)
                throw new EntityNotFoundException(typeof(Course), input.CourseId.Value);
            courseName = course.Name;
        }

        return (teacherName, courseName);
    }

    private async Task<InstructorTitle?> ResolveInstructorTitleAsync(Guid teacherId)
    {
        var query = await _instructorRepository.GetQueryableAsync();
        // FirstOrDefault takes an unordered match, so if several instructors share this UserId,
        // which title is used is not fixed.
        var instructor = await AsyncExecuter.FirstOrDefaultAsync(
            query.Where(i => i.UserId == teacherId));
        return instructor?.Title;
    }

    /// <summary>
    /// Copies fields one for one, with no lookups or conversions.
    /// </summary>
    private static TeacherPayRateDto ToDto(TeacherPayRate x) =>
        new TeacherPayRateDto
        {
            Id = x.Id,
            TeacherId = x.TeacherId,
            TeacherName = x.TeacherName,
            CourseId = x.CourseId,
            CourseName = x.CourseName,
            RateType = x.RateType,
            Amount = x.Amount,
            EffectiveFrom = x.EffectiveFrom,
            Remark = x.Remark,
            InstructorTitle = x.InstructorTitle,
            CreationTime = x.CreationTime
        };
}

/// <summary>
/// 按科目覆盖优先，否则取该教师最近一条生效规则的金额。
/// </summary>
public static class TeacherPayRateResolver
{
    /// <summary>
    /// Tries three tiers in order and returns the first hit: a rate for the requested course, then
    /// the teacher's own course-less rate, then the course-less grade default for the given title.
    /// Within a tier, the latest EffectiveFrom wins and CreationTime breaks ties. For example, two
    /// rates for the same course effective from the same day resolve to the one created later. Null
    /// means no tier matched.
    /// </summary>
    public static TeacherPayRate? Resolve(
        IEnumerable<TeacherPayRate> rates,
        Guid? courseId,
        DateTime onDate,
        InstructorTitle? instructorTitle = null)
    {
        var day = onDate.Date;
        // Dates are filtered again here, so callers may pass rows that are not yet in force.
        var list = rates.Where(x => x.EffectiveFrom <= day).ToList();
        if (list.Count == 0)
            return null;

        // With no courseId, the course tier is skipped entirely, and a request without a course
        // always falls to the default tiers.
        if (courseId.HasValue)
        {
            var courseRate = list
                .Where(x => x.CourseId == courseId.Value)
                .OrderByDescending(x => x.EffectiveFrom)
                .ThenByDescending(x => x.CreationTime)
                .FirstOrDefault();
            if (courseRate != null)
                return courseRate;
        }

        // Grade-default rows are excluded here, so a teacher's own default always beats the grade
        // default, even when the grade default is newer.
        var defaultRate = list
            .Where(x => x.CourseId == null && x.TeacherId != TeacherPayRate.LevelDefaultTeacherId)
            .OrderByDescending(x => x.EffectiveFrom)
            .ThenByDescending(x => x.CreationTime)
            .FirstOrDefault();
        if (defaultRate != null)
            return defaultRate;

        // Returns null when no grade default matches the title, and the tier is skipped when no
        // title is known.
        if (instructorTitle.HasValue)
        {
            return list
                .Where(x => x.CourseId == null && x.TeacherId == TeacherPayRate.LevelDefaultTeacherId &&
                            x.InstructorTitle == instructorTitle.Value)
                .OrderByDescending(x => x.EffectiveFrom)
                .ThenByDescending(x => x.CreationTime)
                .FirstOrDefault();
        }

        return null;
    }
}
