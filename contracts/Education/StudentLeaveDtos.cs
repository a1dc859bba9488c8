/*
 * DTOs and app service interfaces of student leaves, their approval steps and the approval chain.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Education;

/// <summary>
/// Serves both CreateAsync and UpdateAsync. The leave is named by student and class ids, not by an
/// enrollment id, although StudentLeaveDto carries an EnrollmentId.
/// </summary>
public class CreateUpdateStudentLeaveInput
{
    public Guid StudentId { get; set; }
    public Guid ClassId { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public string Reason { get; set; } = null!;
}

/// <summary>
/// Paging comes from PagedResultRequestDto, and every filter is nullable.
/// </summary>
public class GetStudentLeavesInput : PagedResultRequestDto
{
    public Guid? StudentId { get; set; }
    public Guid? ClassId { get; set; }
    public StudentLeaveStatus? Status { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
}

/// <summary>
/// One entry of StudentLeaveDto.Steps. RoleName, ApproverUserName, DecideTime and Remark are
/// nullable, so a step can be returned with only its index, name and status.
/// </summary>
public class LeaveApprovalStepDto
{
    public int StepIndex { get; set; }
    public string StepName { get; set; } = null!;
    public string? RoleName { get; set; }
    public LeaveApprovalStepStatus Status { get; set; }
    public string? ApproverUserName { get; set; }
    public DateTime? DecideTime { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// The top-level ApproverUserName, ApproveTime and ApproverRemark sit beside the per-step list
/// Steps, which starts empty. CurrentStepName and CurrentStepRole are nullable.
/// </summary>
public class StudentLeaveDto
{
    public Guid Id { get; set; }
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = null!;
    public Guid ClassId { get; set; }
    public string ClassName { get; set; } = null!;
    public Guid EnrollmentId { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public int Days { get; set; }
    public string Reason { get; set; } = null!;
    public StudentLeaveStatus Status { get; set; }
    public string? ApproverUserName { get; set; }
    public DateTime? ApproveTime { get; set; }
    public string? ApproverRemark { get; set; }
    public int CurrentStepIndex { get; set; }
    public int TotalSteps { get; set; }
    public string? CurrentStepName { get; set; }
    public string? CurrentStepRole { get; set; }
    public List<LeaveApprovalStepDto> Steps { get; set; } = [];
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// ApproveAsync and RejectAsync each take an optional remark.
/// </summary>
public interface IStudentLeaveAppService : IApplicationService
{
    Task<StudentLeaveDto> CreateAsync(CreateUpdateStudentLeaveInput input);
    Task<StudentLeaveDto> UpdateAsync(Guid id, CreateUpdateStudentLeaveInput input);
    Task<StudentLeaveDto> ApproveAsync(Guid id, string? remark);
    Task<StudentLeaveDto> RejectAsync(Guid id, string? remark);
    Task<StudentLeaveDto> CancelAsync(Guid id);
    Task<StudentLeaveDto> GetAsync(Guid id);
    Task<PagedResultDto<StudentLeaveDto>> GetListAsync(GetStudentLeavesInput input);
}

/// <summary>
/// IsEnabled defaults to true, so a step deserialised without that field comes in enabled.
/// </summary>
public class LeaveApprovalStepConfigDto
{
    public string Name { get; set; } = null!;
    public string? RoleName { get; set; }
    public bool IsEnabled { get; set; } = true;
}

/// <summary>
/// Is both the result of GetAsync and the input of SaveAsync, so EffectiveStepNames and
/// AvailableRoles are part of a save request's shape too.
/// </summary>
public class LeaveApprovalChainDto
{
    public bool IsEnabled { get; set; }
    public List<LeaveApprovalStepConfigDto> Steps { get; set; } = [];
    public List<string> EffectiveStepNames { get; set; } = [];
    public List<string> AvailableRoles { get; set; } = [];
}

public interface ILeaveApprovalChainAppService : IApplicationService
{
    Task<LeaveApprovalChainDto> GetAsync();
    Task<LeaveApprovalChainDto> SaveAsync(LeaveApprovalChainDto input);
}
