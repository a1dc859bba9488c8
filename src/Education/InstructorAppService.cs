/*
 * Manages instructor records: paged search, create, update, delete and status changes (resign,
 * suspend, resume, reinstate). Create and update first check that the trimmed name is unique and
 * that a bound user account belongs to no other instructor. They also turn the given subject ids
 * into subject titles before the entity is saved. Every response is built by ToDtoAsync, which
 * looks up the bound user's name and counts that user's open classes. Because of that, each listed
 * instructor costs up to two more queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using RenraTia.TextbookInfo;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace RenraTia.Education;

public class InstructorAppService : RenraTiaAppService, IInstructorAppService
{
    private readonly IRepository<Instructor, Guid> _instructorRepository;
    private readonly IRepository<IdentityUser, Guid> _userRepository;
    private readonly IRepository<Subject, int> _subjectRepository;
    /// <summary>
    /// Used only to count the open classes that an instructor's bound user teaches.
    /// </summary>
    private readonly IRepository<CourseClass, Guid> _classRepository;

    public InstructorAppService(
        IRepository<Instructor, Guid> instructorRepository,
        IRepository<IdentityUser, Guid> userRepository,
        IRepository<Subject, int> subjectRepository,
        IRepository<CourseClass, Guid> classRepository)
    {
        _instructorRepository = instructorRepository;
        _userRepository = userRepository;
        _subjectRepository = subjectRepository;
        _classRepository = classRepository;
    }

    [Authorize("RenraTia.Instructors")]
    public virtual async Task<PagedResultDto<InstructorDto>> GetListAsync(GetInstructorsInput input)
    {
        IQueryable<Instructor> query = await _instructorRepository.GetQueryableAsync();
        // Trimmed filter text matches a substring of the name, the stored subject names or the
        // phone number; the status and title filters below narrow the results further.
        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var filter = input.FilterText!.Trim();
            query = query.Where(x =>
                x.Name.Contains(filter) ||
                (x.SubjectNames != null && x.SubjectNames.Contains(filter)) ||
                (x.Phone != null && x.Phone.Contains(filter)));
        }

        if (input.Status.HasValue)
        {
            query = query.Where(x => x.Status == input.Status!.Value);
        }

        if (input.Title.HasValue)
        {
            query = query.Where(x => x.Title == input.Title!.Value);
        }

        // Counted before paging, with results sorted by name.
        var totalCount = await AsyncExecuter.CountAsync(query);
        var items = await AsyncExecuter.ToListAsync(query
            .OrderBy(x => x.Name)
            .Skip(input.SkipCount)
            .Take(input.MaxResultCount));

        // The DTOs are built one at a time, each awaiting its own user lookup and class count.
        var dtos = new List<InstructorDto>();
        foreach (var x in items)
        {
            dtos.Add(await ToDtoAsync(x));
        }

        return new PagedResultDto<InstructorDto>(totalCount, dtos);
    }

    [Authorize("RenraTia.Instructors")]
    public virtual async Task<InstructorDto> GetAsync(Guid id)
    {
        var entity = await _instructorRepository.GetAsync(id);
        return await ToDtoAsync(entity);
    }

    [Authorize("RenraTia.Instructors.Manage")]
    public virtual async Task<InstructorDto> CreateAsync(CreateUpdateInstructorInput input)
    {
        // All checks run before the entity is built, so a duplicate name, a user bound elsewhere
        // or an unknown subject stops the request without writing anything.
        await EnsureNameUniqueAsync(input.Name);
        await EnsureUserUniqueAsync(input.UserId);
        var subjectNames = await ResolveSubjectNamesAsync(input);

        var entity = new Instructor(
            GuidGenerator.Create(),
            CurrentTenant.Id,
            input.Name.Trim(),
            input.UserId,
            input.Title,
            input.Phone,
            input.HireDate,
            input.MaxClassCount,
            input.Remark);
        // Ids are passed as given, while the names come from ResolveSubjectNamesAsync.
        entity.SetSubjects(input.SubjectIds.ToArray(), subjectNames);

        await _instructorRepository.InsertAsync(entity, autoSave: true);
        return await ToDtoAsync(entity);
    }

    [Authorize("RenraTia.Instructors.Manage")]
    public virtual async Task<InstructorDto> UpdateAsync(Guid id, CreateUpdateInstructorInput input)
    {
        // Loading first means a missing id fails with not-found before any uniqueness check.
        // Passing the id to the checks lets the instructor keep its own name and user.
        var entity = await _instructorRepository.GetAsync(id);
        await EnsureNameUniqueAsync(input.Name, id);
        await EnsureUserUniqueAsync(input.UserId, id);
        var subjectNames = await ResolveSubjectNamesAsync(input);

        entity.Update(
            input.Name.Trim(),
            input.UserId,
            input.Title,
            input.Phone,
            input.HireDate,
            input.MaxClassCount,
            input.Remark);
        entity.SetSubjects(input.SubjectIds.ToArray(), subjectNames);

        await _instructorRepository.UpdateAsync(entity, autoSave: true);
        return await ToDtoAsync(entity);
    }

    [Authorize("RenraTia.Instructors.Manage")]
    public virtual async Task DeleteAsync(Guid id)
    {
        await _instructorRepository.DeleteAsync(id);
    }

    /// <summary>
    /// Each status change loads the instructor, leaves the transition rules to the entity method,
    /// saves at once and returns the refreshed DTO.
    /// </summary>
    [Authorize("RenraTia.Instructors.Manage")]
    public virtual async Task<InstructorDto> ResignAsync(Guid id, InstructorResignInput input)
    {
        var entity = await _instructorRepository.GetAsync(id);
        entity.Resign(input.LeaveDate);
        await _instructorRepository.UpdateAsync(entity, autoSave: true);
        return await ToDtoAsync(entity);
    }

    [Authorize("RenraTia.Instructors.Manage")]
    public virtual async Task<InstructorDto> SuspendAsync(Guid id)
    {
        var entity = await _instructorRepository.GetAsync(id);
        entity.Suspend();
        await _instructorRepository.UpdateAsync(entity, autoSave: true);
        return await ToDtoAsync(entity);
    }

    [Authorize("RenraTia.Instructors.Manage")]
    public virtual async Task<InstructorDto> ResumeAsync(Guid id)
    {
        var entity = await _instructorRepository.GetAsync(id);
        entity.Resume();
        await _instructorRepository.UpdateAsync(entity, autoSave: true);
        return await ToDtoAsync(entity);
    }

    [Authorize("RenraTia.Instructors.Manage")]
    public virtual async Task<InstructorDto> ReinstateAsync(Guid id, DateTime? hireDate)
    {
        var entity = await _instructorRepository.GetAsync(id);
        entity.Reinstate(hireDate);
        await _instructorRepository.UpdateAsync(entity, autoSave: true);
        return await ToDtoAsync(entity);
    }

    /// <summary>
    /// The comparison uses the trimmed name, so " Li " clashes with an existing "Li". excludeId
    /// skips the record being updated.
    /// </summary>
    private async Task EnsureNameUniqueAsync(string name, Guid? excludeId = null)
    {
        var queryable = await _instructorRepository.GetQueryableAsync();
        var exists = await AsyncExecuter.AnyAsync(
            queryable.Where(x => x.Name == name.Trim() && (excludeId == null || x.Id != excludeId.Value)));
        if (exists)
        {
            throw new UserFriendlyException(L["Instructors:NameDuplicated", name.Trim()]);
        }
    }

    /// <summary>
    /// A null user id means no account is bound, so there is nothing to check.
    /// </summary>
    private async Task EnsureUserUniqueAsync(Guid? userId, Guid? excludeId = null)
    {
        if (userId == null)
        {
            return;
        }

        var queryable = await _instructorRepository.GetQueryableAsync();
        var exists = await AsyncExecuter.AnyAsync(
            queryable.Where(x => x.UserId == userId.Value && (excludeId == null || x.Id != excludeId.Value)));
        if (exists)
        {
            throw new UserFriendlyException(L["Instructors:UserBound"]);
        }
    }

    private async Task<string[]> ResolveSubjectNamesAsync(CreateUpdateInstructorInput input)
    {
        if (input.SubjectIds.Count == 0)
        {
            return Array.Empty<string>();
        }

        // Duplicate ids are removed before querying, so [3, 3, 5] looks up 3 and 5 once each.
        var ids = input.SubjectIds.Distinct().ToList();
        var queryable = await _subjectRepository.GetQueryableAsync();
        var subjects = await AsyncExecuter.ToListAsync(queryable.Where(s => ids.Contains(s.Id)));
        // Any id with no matching subject is reported. For example, if only subject 3 exists for
        // [3, 5], the error lists "5"; with several, they are joined by commas.
        var missing = ids.Where(id => subjects.All(s => s.Id != id)).ToList();
        if (missing.Count > 0)
        {
            throw new UserFriendlyException(L["Instructors:SubjectNotFound", string.Join(",", missing)]);
        }

        // Titles come back in the order of the de-duplicated ids, not the order the database
        // returned them.
        return ids.Select(id => subjects.First(s => s.Id == id).Title).ToArray();
    }

    private async Task<InstructorDto> ToDtoAsync(Instructor x)
    {
        string? userName = null;
        if (x.UserId.HasValue)
        {
            // If the bound user no longer exists, UserName stays null instead of throwing.
            var user = await _userRepository.FindAsync(x.UserId.Value);
            userName = user?.UserName;
        }

        return new InstructorDto
        {
            Id = x.Id,
            TenantId = x.TenantId,
            Name = x.Name,
            UserId = x.UserId,
            UserName = userName,
            Title = x.Title,
            TitleName = L[$"Instructors:Title:{(int)x.Title}"].Value,
            SubjectIds = x.SubjectIds,
            SubjectNames = x.SubjectNames,
            Phone = x.Phone,
            HireDate = x.HireDate,
            LeaveDate = x.LeaveDate,
            Status = x.Status,
            MaxClassCount = x.MaxClassCount,
            CurrentClassCount = await CountCurrentClassesAsync(x.UserId),
            Remark = x.Remark,
            CreationTime = x.CreationTime
        };
    }

    /// <summary>
    /// Classes are matched by the instructor's bound user id, not the instructor id. With no bound
    /// user the count is 0, and only classes whose status is Open are counted.
    /// </summary>
    public async Task<int> CountCurrentClassesAsync(Guid? userId)
    {
        if (userId == null)
        {
            return 0;
        }

        var queryable = await _classRepository.GetQueryableAsync();
        return await AsyncExecuter.CountAsync(
            queryable.Where(c => c.TeacherId == userId.Value && c.Status == ClassStatus.Open));
    }
}
