/*
 * DTOs and app service interface of students and their guardians.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Education;

/// <summary>
/// Derives from PagedAndSortedResultRequestDto, so besides MaxResultCount and SkipCount it carries
/// ABP's Sorting string. Both filters are nullable.
/// </summary>
public class GetStudentsInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public Gender? Gender { get; set; }
}

/// <summary>
/// Serves both CreateAsync and UpdateAsync. It has no StudentNo or UserId, so those fields of
/// StudentDto are not set through this input.
/// </summary>
public class CreateUpdateStudentInput
{
    /// <summary>
    /// With [Required], ABP's input validation rejects a null, empty or whitespace-only Name.
    /// </summary>
    [Required]
    public string Name { get; set; } = null!;
    public Gender Gender { get; set; }
    public DateTime? BirthDate { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? SourceChannel { get; set; }
    public string? Tags { get; set; }
    public string? Remark { get; set; }
    public Guid? DepartmentId { get; set; }
}

/// <summary>
/// GuardianCount is a separate int beside the Guardians list, which starts empty.
/// </summary>
public class StudentDto
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public string StudentNo { get; set; } = null!;
    public string Name { get; set; } = null!;
    public Gender Gender { get; set; }
    public DateTime? BirthDate { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? SourceChannel { get; set; }
    public string? Tags { get; set; }
    public string? Remark { get; set; }
    public Guid? UserId { get; set; }
    public Guid? DepartmentId { get; set; }
    public string? DepartmentName { get; set; }
    public int GuardianCount { get; set; }
    public DateTime CreationTime { get; set; }
    public List<GuardianDto> Guardians { get; set; } = [];
}

public class SaveGuardianInput
{
    /// <summary>
    /// Name and Phone are both [Required], so a request missing either is rejected by validation,
    /// even though GuardianDto.Phone is nullable.
    /// </summary>
    [Required]
    public string Name { get; set; } = null!;
    [Required]
    public string Phone { get; set; } = null!;
    public string? Relation { get; set; }
    public bool IsPrimary { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// BindCode is nullable, and Bound is a separate bool.
/// </summary>
public class GuardianDto
{
    public Guid Id { get; set; }
    public Guid StudentId { get; set; }
    public string Name { get; set; } = null!;
    public string? Phone { get; set; }
    public string? Relation { get; set; }
    public bool IsPrimary { get; set; }
    public string? BindCode { get; set; }
    public bool Bound { get; set; }
    public string? Remark { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// The guardian calls take both the student id and the guardian id. RegenerateBindCodeAsync returns
/// the guardian, while DeleteGuardianAsync and UnbindGuardianAsync return nothing.
/// </summary>
public interface IStudentAppService : IApplicationService
{
    Task<PagedResultDto<StudentDto>> GetListAsync(GetStudentsInput input);
    Task<StudentDto> GetAsync(Guid id);
    Task<StudentDto> CreateAsync(CreateUpdateStudentInput input);
    Task<StudentDto> UpdateAsync(Guid id, CreateUpdateStudentInput input);
    Task DeleteAsync(Guid id);
    Task<ListResultDto<GuardianDto>> GetGuardiansAsync(Guid studentId);
    Task<GuardianDto> AddGuardianAsync(Guid studentId, SaveGuardianInput input);
    Task<GuardianDto> UpdateGuardianAsync(Guid studentId, Guid guardianId, SaveGuardianInput input);
    Task DeleteGuardianAsync(Guid studentId, Guid guardianId);
    Task<GuardianDto> RegenerateBindCodeAsync(Guid studentId, Guid guardianId);
    Task UnbindGuardianAsync(Guid studentId, Guid guardianId);
}
