/*
 * Handles a student's leave request from creation through a chain of approval steps to approval,
 * rejection, withdrawal, lookup or a filtered paged list. CreateAsync checks the reason, the date
 * range and an active enrollment, stores the student and class names on the leave, then copies the
 * effective chain into one LeaveApprovalStep per position, indexed from zero. Approve and reject
 * act on the step whose StepIndex equals the leave's CurrentStepIndex, pass the role check in
 * EnsureCanDecide, and then write both the step and the leave. Steps are kept in their own
 * repository keyed by LeaveId, so each read reloads them ordered by StepIndex before ToDto merges
 * them with the leave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Education.Approval;
using RenraTia.Platform.Telemetry;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;
using Volo.Abp.Users;

namespace RenraTia.Education;

/// <summary>
/// Every method needs this permission; ApproveAsync and RejectAsync also need the Manage
/// permission.
/// </summary>
[Authorize("RenraTia.StudentLeaves")]
public class StudentLeaveAppService(
    IRepository<StudentLeave, Guid> leaveRepository,
    IRepository<Student, Guid> studentRepository,
    IRepository<CourseClass, Guid> classRepository,
    IRepository<ClassEnrollment, Guid> enrollmentRepository,
    IRepository<LeaveApprovalStep, Guid> stepRepository,
    LeaveApprovalChainStore chainStore,
    IClock clock) : RenraTiaAppService, IStudentLeaveAppService
{
    public virtual async Task<StudentLeaveDto> CreateAsync(CreateUpdateStudentLeaveInput input)
    {
        // Validation runs before any lookup, so a blank reason or a bad range fails without
        // reading any repository.
        ValidateRange(input);
        var student = await studentRepository.GetAsync(input.StudentId);
        var courseClass = await classRepository.GetAsync(input.ClassId);
        // Only an Enrolled record for this exact student and class counts, and the first one found
        // is used. If the records have other statuses only, the error carries the student and
        // class names loaded above.
        var enrollment = (await enrollmentRepository.GetListAsync(x => x.StudentId == input.StudentId && x.ClassId == input.ClassId))
            .FirstOrDefault(x => x.Status == EnrollmentStatus.Enrolled)
            ?? throw new BusinessException("RenraTia:Education:LeaveStudentNotEnrolled")
                .WithData("studentName", student.Name)
                .WithData("className", courseClass.Name);
        // The student and class names are stored on the leave itself, so ToDto never has to reload
        // Student or CourseClass.
        var leave = new StudentLeave(
            GuidGenerator.Create(),
            CurrentTenant.Id,
            student.Id,
            student.Name,
            courseClass.Id,
            courseClass.Name,
            enrollment.Id,
            input.FromDate,
            input.ToDate,
            input.Reason.Trim());
        var chainSteps = await chainStore.GetEffectiveStepsAsync();
        // StartApproval gets the same count as the number of step rows inserted below, so
        // TotalSteps matches the stored chain.
        leave.StartApproval(chainSteps.Count);
        await leaveRepository.InsertAsync(leave);
        // The Select index becomes StepIndex. For example, a three-step chain gives 0, 1 and 2,
        // which ApproveAsync matches against CurrentStepIndex.
        var steps = chainSteps
            .Select((config, index) => new LeaveApprovalStep(GuidGenerator.Create(), CurrentTenant.Id, leave.Id, index, config))
            .ToList();
        await stepRepository.InsertManyAsync(steps);
        // The steps built in memory are returned as they are, without reading them back.
        return ToDto(leave, steps);
    }

    /// <summary>
    /// Only the dates and the reason change. The enrollment and the approval steps stay as they
    /// were created, and the steps are loaded here only to build the result.
    /// </summary>
    public virtual async Task<StudentLeaveDto> UpdateAsync(Guid id, CreateUpdateStudentLeaveInput input)
    {
        ValidateRange(input);
        var leave = await leaveRepository.GetAsync(id);
        leave.Update(input.FromDate, input.ToDate, input.Reason.Trim());
        await leaveRepository.UpdateAsync(leave);
        var steps = await GetStepsAsync(id);
        return ToDto(leave, steps);
    }

    [Authorize("RenraTia.StudentLeaves.Manage")]
    public virtual async Task<StudentLeaveDto> ApproveAsync(Guid id, string? remark)
    {
        var leave = await leaveRepository.GetAsync(id);
        // One timestamp is shared, so the step and the leave record the same decision time. A
        // missing user name is stored as "system".
        var now = clock.Now;
        var userId = CurrentUser.GetId();
        var userName = CurrentUser.UserName ?? "system";
        var steps = await GetStepsAsync(id);

        // 链路为空（兼容老数据/链路被删光）：保持单步审批语义，直接终审通过
        if (steps.Count == 0)
        {
            // This path skips EnsureCanDecide and records no telemetry, so any holder of Manage
            // gives the final approval.
            leave.Approve(userId, userName, remark, now);
            await leaveRepository.UpdateAsync(leave);
            return ToDto(leave, steps);
        }

        // If the chain has steps but none matches the current index, the request fails and reports
        // the index it looked for.
        var current = steps.FirstOrDefault(x => x.StepIndex == leave.CurrentStepIndex)
            ?? throw new BusinessException("RenraTia:Education:LeaveStepMissing").WithData("stepIndex", leave.CurrentStepIndex);
        // The role check runs before any change, so a refused user leaves both the step and the
        // leave untouched.
        EnsureCanDecide(current);
        current.Approve(userId, userName, remark, now);
        await stepRepository.UpdateAsync(current);
        // IsLastApprovalStep picks between final approval and moving to the next step, and each
        // branch counts its own telemetry decision.
        if (leave.IsLastApprovalStep)
        {
            leave.Approve(userId, userName, remark, now);
            RenraTiaTelemetry.LeaveApprovals.Add(1, DecisionTag("approved"));
        }
        else
        {
            leave.AdvanceStep(userId, userName, remark, now);
            RenraTiaTelemetry.LeaveApprovals.Add(1, DecisionTag("advanced"));
        }
        await leaveRepository.UpdateAsync(leave);
        return ToDto(leave, steps);
    }

    [Authorize("RenraTia.StudentLeaves.Manage")]
    public virtual async Task<StudentLeaveDto> RejectAsync(Guid id, string? remark)
    {
        // A rejection must have a remark, and this is checked before anything is loaded.
        if (remark.IsNullOrWhiteSpace())
        {
            throw new BusinessException("RenraTia:Education:LeaveRejectReasonRequired");
        }

        var leave = await leaveRepository.GetAsync(id);
        var now = clock.Now;
        var userId = CurrentUser.GetId();
        var userName = CurrentUser.UserName ?? "system";
        var steps = await GetStepsAsync(id);
        var current = steps.FirstOrDefault(x => x.StepIndex == leave.CurrentStepIndex);
        // When no step matches the current index, which includes an empty chain, only the leave is
        // rejected and no role check is made.
        if (current != null && steps.Count > 0)
        {
            EnsureCanDecide(current);
            current.Reject(userId, userName, remark, now);
            await stepRepository.UpdateAsync(current);
        }
        leave.Reject(userId, userName, remark, now);
        await leaveRepository.UpdateAsync(leave);
        RenraTiaTelemetry.LeaveApprovals.Add(1, DecisionTag("rejected"));
        return ToDto(leave, steps);
    }

    public virtual async Task<StudentLeaveDto> CancelAsync(Guid id)
    {
        var leave = await leaveRepository.GetAsync(id);
        // Cancel runs first, so if it throws, no step is changed.
        leave.Cancel(clock.Now);
        await leaveRepository.UpdateAsync(leave);
        // 撤回时未决步骤一并跳过，避免单据已终态却还挂着"待办"
        var steps = await GetStepsAsync(id);
        // Only Pending steps are marked as skipped. Steps that were already decided keep their
        // decision.
        foreach (var pending in steps.Where(x => x.Status == LeaveApprovalStepStatus.Pending))
        {
            pending.Skip("单据已撤回");
            await stepRepository.UpdateAsync(pending);
        }
        RenraTiaTelemetry.LeaveApprovals.Add(1, DecisionTag("cancelled"));
        return ToDto(leave, steps);
    }

    public virtual async Task<StudentLeaveDto> GetAsync(Guid id)
    {
        var leave = await leaveRepository.GetAsync(id);
        var steps = await GetStepsAsync(id);
        return ToDto(leave, steps);
    }

    public virtual async Task<PagedResultDto<StudentLeaveDto>> GetListAsync(GetStudentLeavesInput input)
    {
        // The two date filters select leaves that overlap the query window. For example, a window
        // from the 10th to the 12th includes a leave from the 5th to the 10th, because its
        // FromDate is on or before the 12th and its ToDate is on or after the 10th.
        var query = (await leaveRepository.GetQueryableAsync())
            .WhereIf(input.StudentId.HasValue, x => x.StudentId == input.StudentId)
            .WhereIf(input.ClassId.HasValue, x => x.ClassId == input.ClassId)
            .WhereIf(input.Status.HasValue, x => x.Status == input.Status)
            .WhereIf(input.To.HasValue, x => x.FromDate <= input.To!.Value.Date)
            .WhereIf(input.From.HasValue, x => x.ToDate >= input.From!.Value.Date);
        // The count is taken before paging, so totalCount covers every match and not just one
        // page.
        var totalCount = await AsyncExecuter.CountAsync(query);
        // A MaxResultCount of zero or less becomes 20, and a negative SkipCount becomes 0.
        var maxResultCount = input.MaxResultCount <= 0 ? 20 : input.MaxResultCount;
        var skipCount = input.SkipCount < 0 ? 0 : input.SkipCount;
        // Ordering by Id breaks ties between equal creation times, so pages do not overlap or skip
        // rows.
        var items = await AsyncExecuter.ToListAsync(query.OrderByDescending(x => x.CreationTime).ThenByDescending(x => x.Id).Skip(skipCount).Take(maxResultCount));
        // The steps for the whole page come from one batch query. A leave with no steps gets an
        // empty list.
        var stepsByLeave = await GetStepsByLeaveIdsAsync(items.Select(x => x.Id).ToList());
        return new PagedResultDto<StudentLeaveDto>(totalCount, items.Select(x => ToDto(x, stepsByLeave.GetValueOrDefault(x.Id) ?? new List<LeaveApprovalStep>())).ToList());
    }

    /// <summary>只有指派到该步骤角色的人（或管理员）才能操作；role 为空表示任意拥有 Manage 的人可签。</summary>
    private void EnsureCanDecide(LeaveApprovalStep step)
    {
        // A blank role lets any caller who already passed the Manage permission decide this step.
        if (step.RoleName.IsNullOrWhiteSpace())
        {
            return;
        }

        // Null roles count as no roles. The "admin" role passes every step, and matching ignores
        // case, so "Teacher" matches "teacher".
        var roles = CurrentUser.Roles ?? Array.Empty<string>();
        var matched = roles.Contains("admin", StringComparer.OrdinalIgnoreCase)
            || roles.Contains(step.RoleName!, StringComparer.OrdinalIgnoreCase);
        if (!matched)
        {
            throw new BusinessException("RenraTia:Education:LeaveApprovalRoleRequired")
                .WithData("stepName", step.StepName)
                .WithData("roleName", step.RoleName!);
        }
    }

    private static KeyValuePair<string, object?> DecisionTag(string decision) => new("decision", decision);

    private async Task<List<LeaveApprovalStep>> GetStepsAsync(Guid leaveId)
    {
        // Rows are sorted after they are fetched, so the list is always in ascending StepIndex
        // order.
        return (await stepRepository.GetListAsync(x => x.LeaveId == leaveId)).OrderBy(x => x.StepIndex).ToList();
    }

    private async Task<Dictionary<Guid, List<LeaveApprovalStep>>> GetStepsByLeaveIdsAsync(List<Guid> leaveIds)
    {
        // An empty page returns early, which avoids a Contains query with an empty list.
        if (leaveIds.Count == 0)
        {
            return new Dictionary<Guid, List<LeaveApprovalStep>>();
        }

        var steps = await stepRepository.GetListAsync(x => leaveIds.Contains(x.LeaveId));
        // Each leave's group is sorted separately, so every list matches the order that
        // GetStepsAsync gives.
        return steps.GroupBy(x => x.LeaveId).ToDictionary(g => g.Key, g => g.OrderBy(x => x.StepIndex).ToList());
    }

    private static void ValidateRange(CreateUpdateStudentLeaveInput input)
    {
        if (input.Reason.IsNullOrWhiteSpace())
        {
            throw new BusinessException("RenraTia:Education:LeaveReasonRequired");
        }

        // Only the date parts are compared, so the time of day never makes a range invalid.
        if (input.ToDate.Date < input.FromDate.Date)
        {
            throw new BusinessException("RenraTia:Education:LeaveRangeInvalid");
        }

        // The day count includes both ends. For example, the 1st to the 1st is 0 + 1 = 1 day, a
        // difference of 89 gives 90 and passes, and a difference of 90 gives 91 and is rejected.
        if ((input.ToDate.Date - input.FromDate.Date).TotalDays + 1 > 90)
        {
            throw new BusinessException("RenraTia:Education:LeaveRangeTooLong").WithData("max", 90);
        }
    }

    private static StudentLeaveDto ToDto(StudentLeave x, List<LeaveApprovalStep> steps)
    {
        // With an empty chain, or when no index matches, currentStep is null and CurrentStepName
        // and CurrentStepRole are left null.
        var currentStep = steps.FirstOrDefault(s => s.StepIndex == x.CurrentStepIndex);
        // Days uses the same inclusive count as ValidateRange, so a leave that starts and ends on
        // the same day reports 1.
        return new StudentLeaveDto
        {
            Id = x.Id,
            StudentId = x.StudentId,
            StudentName = x.StudentName,
            ClassId = x.ClassId,
            ClassName = x.ClassName,
            EnrollmentId = x.EnrollmentId,
            FromDate = x.FromDate,
            ToDate = x.ToDate,
            Days = (int)(x.ToDate.Date - x.FromDate.Date).TotalDays + 1,
            Reason = x.Reason,
            Status = x.Status,
            ApproverUserName = x.ApproverUserName,
            ApproveTime = x.ApproveTime,
            ApproverRemark = x.ApproverRemark,
            CurrentStepIndex = x.CurrentStepIndex,
            TotalSteps = x.TotalSteps,
            CurrentStepName = currentStep?.StepName,
            CurrentStepRole = currentStep?.RoleName,
            Steps = steps.Select(s => new LeaveApprovalStepDto
            {
                StepIndex = s.StepIndex,
                StepName = s.StepName,
                RoleName = s.RoleName,
                Status = s.Status,
                ApproverUserName = s.ApproverUserName,
                DecideTime = s.DecideTime,
                Remark = s.Remark
            }).ToList(),
            CreationTime = x.CreationTime
        };
    }
}
