/*
 * DTOs and app service interface of teachers' files.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Education;

/// <summary>
/// Paging comes from ABP's PagedResultRequestDto, and each filter is nullable so it can be left
/// unset.
/// </summary>
public class GetInstructorsInput : PagedResultRequestDto
{
    public string? FilterText { get; set; }
    public InstructorStatus? Status { get; set; }
    public InstructorTitle? Title { get; set; }
}

/// <summary>
/// Serves as the input of both CreateAsync and UpdateAsync of IInstructorAppService.
/// </summary>
public class CreateUpdateInstructorInput
{
    /// <summary>
    /// With [Required], ABP's automatic input validation rejects a null, empty or whitespace-only
    /// Name before the service method runs.
    /// </summary>
    [Required]
    public string Name { get; set; } = null!;
    public Guid? UserId { get; set; }
    public InstructorTitle Title { get; set; }
    public string? Phone { get; set; }
    public DateTime? HireDate { get; set; }
    public int? MaxClassCount { get; set; }
    public string? Remark { get; set; }
    /// <summary>
    /// SubjectIds is a List&lt;int&gt; here but an int[] on InstructorDto. Both default to empty,
    /// never null.
    /// </summary>
    public List<int> SubjectIds { get; set; } = [];
}

public class InstructorResignInput
{
    public DateTime? LeaveDate { get; set; }
}

/// <summary>
/// UserName, TitleName and SubjectNames are nullable strings that sit beside the id, enum and id
/// array they go with.
/// </summary>
public class InstructorDto
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public string Name { get; set; } = null!;
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public InstructorTitle Title { get; set; }
    public string? TitleName { get; set; }
    public int[] SubjectIds { get; set; } = [];
    public string? SubjectNames { get; set; }
    public string? Phone { get; set; }
    public DateTime? HireDate { get; set; }
    public DateTime? LeaveDate { get; set; }
    public InstructorStatus Status { get; set; }
    public int? MaxClassCount { get; set; }
    /// <summary>
    /// CurrentClassCount is a plain int, while MaxClassCount on the same DTO is nullable.
    /// </summary>
    public int CurrentClassCount { get; set; }
    public string? Remark { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Resign, suspend, resume and reinstate are separate calls. ReinstateAsync takes an optional hire
/// date, ResignAsync takes an input whose LeaveDate is optional, and CountCurrentClassesAsync takes
/// a nullable user id.
/// </summary>
public interface IInstructorAppService : IApplicationService
{
    Task<PagedResultDto<InstructorDto>> GetListAsync(GetInstructorsInput input);
    Task<InstructorDto> GetAsync(Guid id);
    Task<InstructorDto> CreateAsync(CreateUpdateInstructorInput input);
    Task<InstructorDto> UpdateAsync(Guid id, CreateUpdateInstructorInput input);
    Task DeleteAsync(Guid id);
    Task<InstructorDto> ResignAsync(Guid id, InstructorResignInput input);
    Task<InstructorDto> SuspendAsync(Guid id);
    Task<InstructorDto> ResumeAsync(Guid id);
    Task<InstructorDto> ReinstateAsync(Guid id, DateTime? hireDate);
    Task<int> CountCurrentClassesAsync(Guid? userId);
}
