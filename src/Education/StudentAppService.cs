/*
 * Serves paged and filtered student lists, single student reads, and student create, update and
 * delete, plus a guardian sub-resource under each student, each behind an ABP permission
 * attribute. Every call that takes a student id first goes through GetStudentInScopeAsync, so a
 * student outside the caller's data scope behaves as if it does not exist. Outgoing DTOs pass
 * through ResolveFieldMaskAsync, which joins a plain-view decision with per-field view rights into
 * one mask. The two ToDto overloads read that mask to choose plain or masked phone and email.
 * Guardian writes demote the current primary before another guardian is made primary, and reject a
 * phone that another guardian of the same student already has.
 */
using RenraTia.Platform;
using RenraTia.Platform.Numbering;
using RenraTia.Platform.Sorting;
using RenraTia.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.Linq;

namespace RenraTia.Education;

/// <summary>
/// 教育域学生：列表 + 增删改 + 监护人子资源（同一学生下手机号唯一，编辑权走学生的 Edit 权限）；
/// 列表按数据域过滤，手机号/邮箱按字段权限脱敏（详情/编辑表单持 Edit 权限即取明文）。
///
/// 字段级权限：更新时仅在本字段具备编辑权时写入新值，否则保留旧值。
/// </summary>
public class StudentAppService : RenraTiaAppService, IStudentAppService
{
    /// <summary>
    /// The organization unit repository is used only to build the department id-to-name map, while
    /// the data scope provider both narrows queries and supplies the default department on create.
    /// </summary>
    private readonly IRepository<Student, Guid> _studentRepository;
    private readonly IRepository<Guardian, Guid> _guardianRepository;
    private readonly IRepository<OrganizationUnit, Guid> _ouRepository;
    private readonly INumberingService _numberingService;
    private readonly ISensitiveDataProtector _protector;
    private readonly EducationDataScopeProvider _dataScope;
    private readonly IFieldSecurityEvaluator _fieldSecurity;

    public StudentAppService(
        IRepository<Student, Guid> studentRepository,
        IRepository<Guardian, Guid> guardianRepository,
        IRepository<OrganizationUnit, Guid> ouRepository,
        INumberingService numberingService,
        ISensitiveDataProtector protector,
        EducationDataScopeProvider dataScope,
        IFieldSecurityEvaluator fieldSecurity)
    {
        _studentRepository = studentRepository;
        _guardianRepository = guardianRepository;
        _ouRepository = ouRepository;
        _numberingService = numberingService;
        _protector = protector;
        _dataScope = dataScope;
        _fieldSecurity = fieldSecurity;
    }

    [Authorize("RenraTia.Students")]
    public virtual async Task<PagedResultDto<StudentDto>> GetListAsync(GetStudentsInput input)
    {
        var queryable = await _studentRepository.GetQueryableAsync();

        // 数据域过滤
        var scope = await _dataScope.ResolveAsync();
        // The scope is applied before the text and gender filters, so both the total count and the
        // page hold only students the caller may see.
        queryable = _dataScope.Apply(queryable, scope);

        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var filter = input.FilterText;
            // A text match on name, student number or phone is enough; the null check keeps
            // students without a phone out of the phone test.
            queryable = queryable.Where(x =>
                x.Name.Contains(filter) ||
                x.StudentNo.Contains(filter) ||
                (x.Phone != null && x.Phone.Contains(filter)));
        }

        if (input.Gender != null)
        {
            queryable = queryable.Where(x => x.Gender == input.Gender.Value);
        }

        // When Resolve yields null, the newest students come first. In both branches Id is the
        // last key, so rows with equal sort values keep one order from page to page.
        var sorting = ListSorting.Resolve(typeof(Student), input.Sorting);
        var orderedQueryable = sorting != null
            ? queryable.OrderBy(sorting).ThenBy(x => x.Id) // 用户排序优先，Id tie-breaker 稳分页
            : queryable.OrderByDescending(x => x.CreationTime).ThenBy(x => x.Id);

        // The count runs on the filtered but unsorted, unpaged query. For example, SkipCount 20
        // with MaxResultCount 10 returns rows 21 to 30 of the ordered set, while totalCount stays
        // the full filtered count.
        var totalCount = await AsyncExecuter.CountAsync(queryable);
        var students = await AsyncExecuter.ToListAsync(
            orderedQueryable.Skip(input.SkipCount).Take(input.MaxResultCount));

        // 一次分组查询回填监护人数量，避免 N+1
        var studentIds = students.Select(x => x.Id).ToList();
        var guardianQuery = await _guardianRepository.GetQueryableAsync();
        // Students with no guardians get no entry in the map, and GetValueOrDefault then gives
        // them a count of 0.
        var countMap = (await AsyncExecuter.ToListAsync(
            guardianQuery
                .Where(g => studentIds.Contains(g.StudentId))
                .GroupBy(g => g.StudentId)
                .Select(g => new { g.Key, Count = g.Count() })))
            .ToDictionary(x => x.Key, x => x.Count);

        // The list asks only the protector's plain-view right, not Students.Edit. An editor
        // without that right therefore sees masked values here but plain ones in the detail view.
        var mask = await ResolveFieldMaskAsync(await _protector.CanViewPlainAsync());
        var departments = await GetDepartmentMapAsync();

        return new PagedResultDto<StudentDto>(
            totalCount,
            students.Select(x => ToDto(x, countMap.GetValueOrDefault(x.Id), mask, departments)).ToList());
    }

    [Authorize("RenraTia.Students")]
    public virtual async Task<StudentDto> GetAsync(Guid id)
    {
        var student = await GetStudentInScopeAsync(id);
        // Mapping primary to 0 and the rest to 1 puts the primary guardian first, and the others
        // follow from oldest to newest.
        var guardians = await AsyncExecuter.ToListAsync(
            (await _guardianRepository.GetQueryableAsync())
            .Where(g => g.StudentId == id)
            .OrderBy(g => g.IsPrimary ? 0 : 1)
            .ThenBy(g => g.CreationTime));

        // 详情走编辑等价签名：持 Students.Edit 即拿明文
        var mask = await ResolveFieldMaskAsync(await CanViewPlainForEditAsync());

        var departments = await GetDepartmentMapAsync();
        // The guardian count comes from the list just loaded, so it always equals the size of the
        // Guardians collection returned with it.
        var dto = ToDto(student, guardians.Count, mask, departments);
        dto.Guardians = guardians.Select(g => ToDto(g, mask.GuardianPhone)).ToList();

        return dto;
    }

    [Authorize("RenraTia.Students.Create")]
    public virtual async Task<StudentDto> CreateAsync(CreateUpdateStudentInput input)
    {
        // 学号自动生成
        var studentNo = await _numberingService.NextAsync("Student", "STU", 4);

        // 未指定部门时取默认部门
        var departmentId = input.DepartmentId ?? await _dataScope.DefaultDepartmentIdAsync();
        // Only the name is trimmed; the other input fields are passed on as given.
        var student = new Student(
            GuidGenerator.Create(),
            CurrentTenant.Id,
            studentNo,
            input.Name.Trim(),
            input.Gender,
            input.BirthDate,
            input.Phone,
            input.Email,
            input.SourceChannel,
            input.Tags,
            input.Remark,
            departmentId);

        await _studentRepository.InsertAsync(student, autoSave: true);

        // The creator gets every sensitive field in plain form, whatever the field rights, and a
        // guardian count of 0 because a new student has none yet.
        return ToDto(student, 0, StudentFieldMask.All, await GetDepartmentMapAsync());
    }

    [Authorize("RenraTia.Students.Edit")]
    public virtual async Task<StudentDto> UpdateAsync(Guid id, CreateUpdateStudentInput input)
    {
        var student = await GetStudentInScopeAsync(id);
        // 字段级编辑权 false → 保留旧值
        var phone = await _fieldSecurity.CanEditAsync("Student", "Phone")
            ? input.Phone
            : student.Phone;
        // Each field is checked on its own. A caller who may edit phone but not email gets the
        // input phone written, while the stored email is passed back into Update unchanged.
        var email = await _fieldSecurity.CanEditAsync("Student", "Email")
            ? input.Email
            : student.Email;
        student.Update(
            input.Name,
            input.Gender,
            input.BirthDate,
            phone,
            email,
            input.SourceChannel,
            input.Tags,
            input.Remark);
        // 部门：null 不改
        if (input.DepartmentId.HasValue) student.SetDepartment(input.DepartmentId);

        await _studentRepository.UpdateAsync(student, autoSave: true);

        // The count is read fresh, because the updated entity carries no guardian count of its
        // own.
        var guardianCount = await _guardianRepository.CountAsync(g => g.StudentId == id);
        // 编辑后回显走编辑等价签名，与下次打开表单读到的明文一致
        var mask = await ResolveFieldMaskAsync(await CanViewPlainForEditAsync());
        return ToDto(student, guardianCount, mask, await GetDepartmentMapAsync());
    }

    [Authorize("RenraTia.Students.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        await GetStudentInScopeAsync(id); // 确认存在 / 抛 EntityNotFoundException
        // Guardians are removed before the student. Neither delete saves here, so both go out in
        // the same commit of the surrounding unit of work.
        var guardians = await AsyncExecuter.ToListAsync(
            (await _guardianRepository.GetQueryableAsync()).Where(g => g.StudentId == id));
        await _guardianRepository.DeleteManyAsync(guardians, autoSave: false);
        await _studentRepository.DeleteAsync(id, autoSave: false); // 外层 UoW 提交
    }

    [Authorize("RenraTia.Students")]
    public virtual async Task<ListResultDto<GuardianDto>> GetGuardiansAsync(Guid studentId)
    {
        // The scope check runs even though guardians are queried by student id alone, so a student
        // outside scope yields not-found rather than an empty list.
        await GetStudentInScopeAsync(studentId);
        var guardians = await AsyncExecuter.ToListAsync(
            (await _guardianRepository.GetQueryableAsync())
            .Where(g => g.StudentId == studentId)
            .OrderBy(g => g.IsPrimary ? 0 : 1)
            .ThenBy(g => g.CreationTime));

        // 监护人手机号独立受字段权限控制；编辑表单读明文
        var mask = await ResolveFieldMaskAsync(await CanViewPlainForEditAsync());
        // Guardian phones follow their own field right, apart from the student phone and email
        // rights.
        return new ListResultDto<GuardianDto>(
            guardians.Select(g => ToDto(g, mask.GuardianPhone)).ToList());
    }

    [Authorize("RenraTia.Students.Edit")]
    public virtual async Task<GuardianDto> AddGuardianAsync(Guid studentId, SaveGuardianInput input)
    {
        await GetStudentInScopeAsync(studentId);
        // No exclusion id is passed, so any existing guardian of this student with the same
        // trimmed phone blocks the add.
        await EnsurePhoneFreeAsync(studentId, input.Phone, exceptGuardianId: null);

        var guardian = new Guardian(
            GuidGenerator.Create(),
            CurrentTenant.Id,
            studentId,
            input.Name.Trim(),
            input.Phone.Trim(),
            input.Relation,
            input.IsPrimary,
            input.Remark);

        // For example, if guardian A is primary and B is added as primary, A is demoted first, and
        // the insert's save then leaves B as the only primary.
        if (input.IsPrimary)
        {
            await DemotePrimaryAsync(studentId);
        }

        await _guardianRepository.InsertAsync(guardian, autoSave: true);

        // 写响应返回明文，与编辑表单读取一致
        return ToDto(guardian, canViewPhone: true);
    }

    [Authorize("RenraTia.Students.Edit")]
    public virtual async Task<GuardianDto> UpdateGuardianAsync(
        Guid studentId,
        Guid guardianId,
        SaveGuardianInput input)
    {
        await GetStudentInScopeAsync(studentId);
        // Matching on both ids keeps a guardian of another student from being reached through this
        // student's route.
        var guardian = await _guardianRepository
            .FirstOrDefaultAsync(g => g.Id == guardianId && g.StudentId == studentId)
            ?? throw new EntityNotFoundException(typeof(Guardian), guardianId);

        // Passing the guardian's own id leaves it out of the duplicate check, so saving it with
        // its unchanged phone succeeds.
        await EnsurePhoneFreeAsync(studentId, input.Phone, guardianId);

        // Demotion runs only when the guardian becomes primary. A guardian that is already primary
        // is left as it is, and clearing IsPrimary on the current primary leaves the student with
        // no primary.
        if (input.IsPrimary && !guardian.IsPrimary)
        {
            await DemotePrimaryAsync(studentId);
        }

        guardian.Update(input.Name.Trim(), input.Phone.Trim(), input.Relation, input.IsPrimary, input.Remark);
        await _guardianRepository.UpdateAsync(guardian, autoSave: true);

        // As in AddGuardianAsync, the phone is returned in plain form whatever the mask says.
        return ToDto(guardian, canViewPhone: true);
    }

    [Authorize("RenraTia.Students.Edit")]
    public virtual async Task DeleteGuardianAsync(Guid studentId, Guid guardianId)
    {
        await GetStudentInScopeAsync(studentId);
        var guardian = await _guardianRepository
            .FirstOrDefaultAsync(g => g.Id == guardianId && g.StudentId == studentId)
            ?? throw new EntityNotFoundException(typeof(Guardian), guardianId);

        // Unlike the other guardian writes, this delete does not save at once.
        await _guardianRepository.DeleteAsync(guardian, autoSave: false); // 外层 UoW 提交
    }

    [Authorize("RenraTia.Students.Edit")]
    public virtual async Task<GuardianDto> RegenerateBindCodeAsync(Guid studentId, Guid guardianId)
    {
        await GetStudentInScopeAsync(studentId);
        var guardian = await _guardianRepository
            .FirstOrDefaultAsync(g => g.Id == guardianId && g.StudentId == studentId)
            ?? throw new EntityNotFoundException(typeof(Guardian), guardianId);

        guardian.RegenerateBindCode(); // 旧码作废
        await _guardianRepository.UpdateAsync(guardian, autoSave: true);

        var mask = await ResolveFieldMaskAsync(await CanViewPlainForEditAsync());
        // Unlike add and update, this response masks the phone according to the caller's rights,
        // but it still carries the new bind code.
        return ToDto(guardian, mask.GuardianPhone); // 含新码，前端直接展示
    }

    [Authorize("RenraTia.Students.Edit")]
    public virtual async Task UnbindGuardianAsync(Guid studentId, Guid guardianId)
    {
        await GetStudentInScopeAsync(studentId);
        var guardian = await _guardianRepository
            .FirstOrDefaultAsync(g => g.Id == guardianId && g.StudentId == studentId)
            ?? throw new EntityNotFoundException(typeof(Guardian), guardianId);

        guardian.Unbind(); // 解除绑定
        // Both the bind-code change and the unbind are saved at once through an explicit update.
        await _guardianRepository.UpdateAsync(guardian, autoSave: true);
    }

    /// <summary>按数据域取学生；域外或不存在均抛 EntityNotFoundException。</summary>
    private async Task<Student> GetStudentInScopeAsync(Guid id)
    {
        var queryable = await _studentRepository.GetQueryableAsync();
        var scope = await _dataScope.ResolveAsync();
        queryable = _dataScope.Apply(queryable, scope);
        // The same scope filter as the list is used, so the detail, update and delete routes
        // accept exactly the ids the list can show.
        var student = await AsyncExecuter.FirstOrDefaultAsync(queryable.Where(x => x.Id == id));
        return student ?? throw new EntityNotFoundException(typeof(Student), id);
    }

    private async Task EnsurePhoneFreeAsync(Guid studentId, string phone, Guid? exceptGuardianId)
    {
        // The phone must not be null, since Trim would throw. The comparison is exact after
        // trimming, so two phones that differ in anything other than leading or trailing
        // whitespace count as different.
        var normalized = phone.Trim();
        var exists = await _guardianRepository.AnyAsync(g =>
            g.StudentId == studentId &&
            g.Phone == normalized &&
            (exceptGuardianId == null || g.Id != exceptGuardianId.Value));

        if (exists)
        {
            throw new UserFriendlyException(L["Students:GuardianPhoneDuplicated"].Value);
        }
    }

    private async Task DemotePrimaryAsync(Guid studentId)
    {
        var primary = await _guardianRepository
            .FirstOrDefaultAsync(g => g.StudentId == studentId && g.IsPrimary);

        // When no guardian is primary, nothing changes. No update call is made here, so the
        // demotion is saved with whatever the caller saves next in the same unit of work.
        primary?.SetPrimary(false);
    }

    /// <summary>详情/编辑表单取明文的权限签名：脱敏权限 OR Students.Edit（有编辑权即可见明文）。</summary>
    private async Task<bool> CanViewPlainForEditAsync()
    {
        // A caller with the protector's plain-view right passes at once, without the permission
        // lookup below.
        if (await _protector.CanViewPlainAsync())
        {
            return true;
        }

        // For example, a caller without plain-view right but with Students.Edit gets true, and one
        // with neither gets false.
        return await AuthorizationService.IsGrantedAsync("RenraTia.Students.Edit");
    }

    /// <summary>部门 id → DisplayName。</summary>
    private async Task<Dictionary<Guid, string>> GetDepartmentMapAsync()
    {
        // Every organization unit the repository returns is loaded on each call and keyed by id.
        var all = await _ouRepository.GetListAsync();
        return all.ToDictionary(x => x.Id, x => x.DisplayName);
    }

    /// <summary>三个敏感字段合成一个掩码；非明文签名时全部脱敏。</summary>
    private async Task<StudentFieldMask> ResolveFieldMaskAsync(bool plain)
    {
        // When plain is false, all three fields are masked without consulting field rights. When
        // it is true, each field follows its own right: view on student phone but not email gives
        // (true, false, guardian right).
        if (!plain)
        {
            return new StudentFieldMask(false, false, false);
        }

        var phone = await _fieldSecurity.CanViewAsync("Student", "Phone");
        var email = await _fieldSecurity.CanViewAsync("Student", "Email");
        var guardian = await _fieldSecurity.CanViewAsync("Guardian", "Phone");
        return new StudentFieldMask(phone, email, guardian);
    }

    private readonly record struct StudentFieldMask(bool Phone, bool Email, bool GuardianPhone)
    {
        /// <summary>
        /// This all-plain mask is used only for the create response.
        /// </summary>
        public static readonly StudentFieldMask All = new(true, true, true);
    }

    /// <summary>读面 DTO 映射：敏感字段明文仅在各自 <c>mask</c> 为真时输出，否则返回脱敏串。</summary>
    private static StudentDto ToDto(Student x, int guardianCount, StudentFieldMask mask, Dictionary<Guid, string> departments = null)
    {
        return new StudentDto
        {
            Id = x.Id,
            TenantId = x.TenantId,
            StudentNo = x.StudentNo,
            Name = x.Name,
            Gender = x.Gender,
            BirthDate = x.BirthDate,
            Phone = mask.Phone ? x.Phone : SensitiveDataMasker.Phone(x.Phone),
            Email = mask.Email ? x.Email : SensitiveDataMasker.Email(x.Email),
            SourceChannel = x.SourceChannel,
            Tags = x.Tags,
            Remark = x.Remark,
            UserId = x.UserId,
            DepartmentId = x.DepartmentId,
            DepartmentName = x.DepartmentId.HasValue && departments != null && departments.TryGetValue(x.DepartmentId.Value, out var deptName) ? deptName : null,
            GuardianCount = guardianCount,
            CreationTime = x.CreationTime
        };
    }

    private static GuardianDto ToDto(Guardian g, bool canViewPhone)
    {
        return new GuardianDto
        {
            Id = g.Id,
            StudentId = g.StudentId,
            Name = g.Name,
            Phone = canViewPhone ? g.Phone : SensitiveDataMasker.Phone(g.Phone),
            Relation = g.Relation,
            IsPrimary = g.IsPrimary,
            BindCode = g.BindCode,
            Bound = g.UserId.HasValue,
            Remark = g.Remark,
            CreationTime = g.CreationTime
        };
    }
}
