/*
 * Runs the consumption ledger of class enrollments. It pages consumption logs and manual-adjust
 * requests, limited to the caller's data scope. It changes session or amount balances either
 * directly or through an approval request, and it reads and writes the consumption policy
 * settings. The policy flag ManualAdjustRequiresApproval decides the route: AdjustAsync works only
 * when the flag is off, and SubmitAdjustRequestAsync only when it is on. A direct adjustment saves
 * the enrollment and then records a log row with the balances after the change. An approval
 * request gets a number, is saved, and is then linked to a review ticket.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Platform;
using RenraTia.Platform.Numbering;
using RenraTia.Reviews;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.SettingManagement;
using Volo.Abp.Users;

namespace RenraTia.Education;

/// <summary>
/// Every method needs this permission. AdjustAsync, SubmitAdjustRequestAsync and SaveSettingsAsync
/// also need the Manage permission on top of it.
/// </summary>
[Authorize("RenraTia.Consumptions")]
public class ConsumptionAppService : RenraTiaAppService, IConsumptionAppService
{
    private readonly IRepository<ConsumptionLog, Guid> _logRepository;
    private readonly IRepository<ClassEnrollment, Guid> _enrollmentRepository;
    private readonly IRepository<ConsumptionAdjustRequest, Guid> _adjustRequestRepository;
    private readonly IConsumptionPolicy _policy;
    private readonly ISettingManager _settingManager;
    private readonly ICurrentTenant _currentTenant;
    private readonly ReviewManager _reviewManager;
    private readonly INumberingService _numberingService;
    /// <summary>
    /// Used in two steps, ResolveAsync and then ScopedStudentIdsAsync. A null result means no
    /// student restriction.
    /// </summary>
    private readonly EducationDataScopeProvider _dataScope;

    public ConsumptionAppService(
        IRepository<ConsumptionLog, Guid> logRepository,
        IRepository<ClassEnrollment, Guid> enrollmentRepository,
        IRepository<ConsumptionAdjustRequest, Guid> adjustRequestRepository,
        IConsumptionPolicy policy,
        ISettingManager settingManager,
        ICurrentTenant currentTenant,
        ReviewManager reviewManager,
        INumberingService numberingService,
        EducationDataScopeProvider dataScope)
    {
        _logRepository = logRepository;
        _enrollmentRepository = enrollmentRepository;
        _adjustRequestRepository = adjustRequestRepository;
        _policy = policy;
        _settingManager = settingManager;
        _currentTenant = currentTenant;
        _reviewManager = reviewManager;
        _numberingService = numberingService;
        _dataScope = dataScope;
    }

    public virtual async Task<PagedResultDto<ConsumptionLogDto>> GetLogListAsync(GetConsumptionLogsInput input)
    {
        var queryable = await _logRepository.GetQueryableAsync();
        // With a non-null list, only logs of those students match, so an empty list yields an
        // empty page with total 0.
        var scopedStudentIds = await _dataScope.ScopedStudentIdsAsync(await _dataScope.ResolveAsync());
        if (scopedStudentIds != null)
        {
            queryable = queryable.Where(x => scopedStudentIds.Contains(x.StudentId));
        }
        // Each WhereIf adds its filter only when that input has a value. To covers the whole day:
        // a To of 15:30 on some day becomes midnight of the next day, and the comparison is
        // strict, so every entry of that day is kept. From is compared as given, time included.
        queryable = queryable
            .WhereIf(input.EnrollmentId.HasValue, x => x.EnrollmentId == input.EnrollmentId)
            .WhereIf(input.StudentId.HasValue, x => x.StudentId == input.StudentId)
            .WhereIf(input.ClassId.HasValue, x => x.ClassId == input.ClassId)
            .WhereIf(input.Type.HasValue, x => x.Type == input.Type)
            .WhereIf(input.From.HasValue, x => x.CreationTime >= input.From.Value)
            .WhereIf(input.To.HasValue, x => x.CreationTime < input.To.Value.Date.AddDays(1));
        // Counted before Skip/Take, so total is the number of filtered rows, not the page size.
        var total = await AsyncExecuter.CountAsync(queryable);
        // A MaxResultCount of 0 or less falls back to 20, and a negative SkipCount becomes 0. No
        // upper cap is applied here.
        var maxResultCount = input.MaxResultCount <= 0 ? 20 : input.MaxResultCount;
        var skipCount = input.SkipCount < 0 ? 0 : input.SkipCount;
        // Id breaks ties between equal CreationTime values, so the order is fixed and pages do not
        // overlap or skip rows.
        var items = await AsyncExecuter.ToListAsync(queryable
            .OrderByDescending(x => x.CreationTime)
            .ThenByDescending(x => x.Id)
            .Skip(skipCount)
            .Take(maxResultCount));
        return new PagedResultDto<ConsumptionLogDto>(total,
            items.Select(x => new ConsumptionLogDto
            {
                Id = x.Id,
                CreationTime = x.CreationTime,
                EnrollmentId = x.EnrollmentId,
                StudentId = x.StudentId,
                StudentName = x.StudentName,
                ClassId = x.ClassId,
                ClassName = x.ClassName,
                LessonId = x.LessonId,
                LessonNo = x.LessonNo,
                Type = x.Type,
                SessionsDelta = x.SessionsDelta,
                AmountDelta = x.AmountDelta,
                BalanceAfterSessions = x.BalanceAfterSessions,
                BalanceAfterAmount = x.BalanceAfterAmount,
                Remark = x.Remark
            }).ToList());
    }

    [Authorize("RenraTia.Consumptions.Manage")]
    public virtual async Task<ConsumptionLogDto> AdjustAsync(ConsumptionManualAdjustInput input)
    {
        // When the policy requires approval, direct changes are refused outright and nothing is
        // loaded or written.
        var rules = await _policy.ResolveAsync();
        if (rules.ManualAdjustRequiresApproval)
        {
            // 策略要求人工调整走审批；请改用 SubmitAdjustRequestAsync 提交审批单。
            throw new BusinessException("RenraTia:Education:ManualAdjustApprovalRequired");
        }

        // A request with both deltas zero is rejected before the enrollment is loaded.
        if (input.SessionsDelta == 0 && input.AmountDelta == 0)
        {
            throw new BusinessException("RenraTia:Education:AdjustNothingToDo");
        }

        // GetAsync throws if the enrollment does not exist. Because it runs before the
        // one-dimension check, a missing enrollment is reported ahead of a two-dimension input.
        var enrollment = await _enrollmentRepository.GetAsync(input.EnrollmentId);
        // 一次调整只能作用于一个维度（次数或金额）。
        if (input.SessionsDelta != 0 && input.AmountDelta != 0)
        {
            throw new BusinessException("RenraTia:Education:AdjustOneDimensionOnly");
        }

        // Exactly one delta is non-zero here. A negative delta deducts and a positive one refunds,
        // with any limits left to the enrollment's own methods.
        if (input.SessionsDelta != 0)
        {
            enrollment.AdjustSessions(input.SessionsDelta);
        }
        else
        {
            enrollment.AdjustAmount(input.AmountDelta);
        }

        // Saved before the log is built, so the log's balance-after fields come from the already
        // adjusted enrollment.
        await _enrollmentRepository.UpdateAsync(enrollment, autoSave: true);

        // The log copies student and class names as they are at this moment. Lesson fields stay
        // null because the entry is tied to no lesson.
        var log = new ConsumptionLog(
            GuidGenerator.Create(),
            CurrentTenant.Id,
            enrollment.Id,
            enrollment.StudentId,
            enrollment.StudentName,
            enrollment.ClassId,
            enrollment.ClassName,
            lessonId: null,
            lessonNo: null,
            ConsumptionLogType.Adjust,
            input.SessionsDelta,
            input.AmountDelta,
            enrollment.RemainingSessions,
            enrollment.RemainingAmount,
            input.Remark);
        await _logRepository.InsertAsync(log, autoSave: true);

        // Built from the input and the enrollment instead of reloading the log, so LessonId and
        // LessonNo keep their default values.
        return new ConsumptionLogDto
        {
            Id = log.Id,
            CreationTime = log.CreationTime,
            EnrollmentId = enrollment.Id,
            StudentId = enrollment.StudentId,
            StudentName = enrollment.StudentName,
            ClassId = enrollment.ClassId,
            ClassName = enrollment.ClassName,
            Type = ConsumptionLogType.Adjust,
            SessionsDelta = input.SessionsDelta,
            AmountDelta = input.AmountDelta,
            BalanceAfterSessions = enrollment.RemainingSessions,
            BalanceAfterAmount = enrollment.RemainingAmount,
            Remark = log.Remark
        };
    }

    // ---------- 人工扣/退审批 ----------

    [Authorize("RenraTia.Consumptions.Manage")]
    public virtual async Task<ConsumptionAdjustRequestDto> SubmitAdjustRequestAsync(SubmitConsumptionAdjustInput input)
    {
        // The reverse of the check in AdjustAsync: requests are accepted only while approval is
        // switched on.
        var rules = await _policy.ResolveAsync();
        if (!rules.ManualAdjustRequiresApproval)
        {
            throw new BusinessException("RenraTia:Education:AdjustApprovalDisabled");
        }
        if (input.SessionsDelta == 0 && input.AmountDelta == 0)
        {
            throw new BusinessException("RenraTia:Education:AdjustNothingToDo");
        }
        if (input.SessionsDelta != 0 && input.AmountDelta != 0)
        {
            throw new BusinessException("RenraTia:Education:AdjustOneDimensionOnly");
        }
        // Only checked that it exists and read for its snapshot fields; its balances are not
        // changed when the request is submitted.
        var enrollment = await _enrollmentRepository.GetAsync(input.EnrollmentId);
        string? requestNo;
        // The numbering call runs with no current tenant. Disposing the scope restores the
        // caller's tenant, which the request's CurrentTenant.Id then uses.
        using (_currentTenant.Change(null))
        {
            requestNo = await _numberingService.NextAsync("ConsumptionAdjust", "JTA");
        }
        // requestNo is declared nullable but passed on with the null-forgiving operator, so the
        // code assumes NextAsync returns a value.
        var request = new ConsumptionAdjustRequest(
            GuidGenerator.Create(), CurrentTenant.Id, requestNo!, enrollment.Id,
            enrollment.StudentId, enrollment.StudentName, enrollment.ClassId, enrollment.ClassName,
            input.SessionsDelta, input.AmountDelta, input.Remark);
        // The request is saved before the review ticket exists, then updated once the ticket
        // number is known. The submitter name falls back to the user id in "N" format, 32 hex
        // digits without hyphens, when UserName is null. Exactly one approver is passed.
        await _adjustRequestRepository.InsertAsync(request, autoSave: true);

        // 提交审批单，驱动审批流。
        var ticket = await _reviewManager.CreateAsync(CurrentTenant.Id, "ConsumptionAdjust", request.RequestNo,
            CurrentUser.GetId(), CurrentUser.UserName ?? CurrentUser.GetId().ToString("N"),
            [(input.ApproverUserId, input.ApproverName)]);
        // Records the ticket number and marks the request as submitted. A second save is needed
        // because the first insert had no ticket.
        request.MarkSubmitted(ticket.TicketNo);
        await _adjustRequestRepository.UpdateAsync(request, autoSave: true);
        return ToAdjustDto(request);
    }

    /// <summary>
    /// Uses the same data-scope restriction, defaults, ordering and tie-break as GetLogListAsync,
    /// with fewer filters.
    /// </summary>
    public virtual async Task<PagedResultDto<ConsumptionAdjustRequestDto>> GetAdjustRequestListAsync(GetConsumptionAdjustRequestsInput input)
    {
        var queryable = await _adjustRequestRepository.GetQueryableAsync();
        var scopedStudentIds = await _dataScope.ScopedStudentIdsAsync(await _dataScope.ResolveAsync());
        if (scopedStudentIds != null)
        {
            queryable = queryable.Where(x => scopedStudentIds.Contains(x.StudentId));
        }
        queryable = queryable
            .WhereIf(input.EnrollmentId.HasValue, x => x.EnrollmentId == input.EnrollmentId)
            .WhereIf(input.StudentId.HasValue, x => x.StudentId == input.StudentId)
            .WhereIf(input.Status.HasValue, x => x.Status == input.Status);
        var total = await AsyncExecuter.CountAsync(queryable);
        var maxResultCount = input.MaxResultCount <= 0 ? 20 : input.MaxResultCount;
        var skipCount = input.SkipCount < 0 ? 0 : input.SkipCount;
        var items = await AsyncExecuter.ToListAsync(queryable
            .OrderByDescending(x => x.CreationTime).ThenByDescending(x => x.Id)
            .Skip(skipCount).Take(maxResultCount));
        return new PagedResultDto<ConsumptionAdjustRequestDto>(total, items.Select(ToAdjustDto).ToList());
    }

    /// <summary>
    /// Returns the resolved policy, not the raw setting strings, so the values shown are whatever
    /// ResolveAsync computes.
    /// </summary>
    public virtual async Task<ConsumptionSettingsDto> GetSettingsAsync()
    {
        var rules = await _policy.ResolveAsync();
        return new ConsumptionSettingsDto
        {
            DeductUnit = rules.DeductUnit,
            UnitMinutes = rules.UnitMinutes,
            DeductTiming = rules.DeductTiming,
            AbsencePolicy = rules.Absence,
            LeavePolicy = rules.Leave,
            MakeupPolicy = rules.Makeup,
            ExpiryPolicy = rules.Expiry,
            BalanceAlertThreshold = rules.BalanceAlertThreshold,
            ManualAdjustRequiresApproval = rules.ManualAdjustRequiresApproval
        };
    }

    [Authorize("RenraTia.Consumptions.Manage")]
    public virtual async Task SaveSettingsAsync(ConsumptionSettingsDto input)
    {
        // Both ranges include their ends: 5 and 600 minutes pass while 4 fails, and a threshold of
        // 0 or 100 passes while 101 fails. Nothing is written if either check fails.
        if (input.UnitMinutes is < 5 or > 600)
        {
            throw new BusinessException("RenraTia:Education:InvalidConsumptionUnitMinutes");
        }
        if (input.BalanceAlertThreshold is < 0 or > 100)
        {
            throw new BusinessException("RenraTia:Education:InvalidConsumptionAlertThreshold");
        }

        // Each setting is written as a separate call in this order. Enum values are stored by
        // their ToString name.
        await SetAsync("RenraTia.Education.Consumption.DeductUnit", input.DeductUnit.ToString());
        await SetAsync("RenraTia.Education.Consumption.UnitMinutes", input.UnitMinutes.ToString());
        await SetAsync("RenraTia.Education.Consumption.DeductTiming", input.DeductTiming.ToString());
        await SetAsync("RenraTia.Education.Consumption.AbsencePolicy", input.AbsencePolicy.ToString());
        await SetAsync("RenraTia.Education.Consumption.LeavePolicy", input.LeavePolicy.ToString());
        await SetAsync("RenraTia.Education.Consumption.MakeupPolicy", input.MakeupPolicy.ToString());
        await SetAsync("RenraTia.Education.Consumption.ExpiryPolicy", input.ExpiryPolicy.ToString());
        await SetAsync("RenraTia.Education.Consumption.BalanceAlertThreshold", input.BalanceAlertThreshold.ToString());
        // bool.ToString gives "True" or "False", so it is lowercased to store "true" or "false".
        await SetAsync("RenraTia.Education.Consumption.ManualAdjustRequiresApproval", input.ManualAdjustRequiresApproval.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Shared by the submit and list methods so both return the same fields, including status,
    /// ticket number and completion time.
    /// </summary>
    private static ConsumptionAdjustRequestDto ToAdjustDto(ConsumptionAdjustRequest x) => new()
    {
        Id = x.Id,
        RequestNo = x.RequestNo,
        EnrollmentId = x.EnrollmentId,
        StudentId = x.StudentId,
        StudentName = x.StudentName,
        ClassId = x.ClassId,
        ClassName = x.ClassName,
        SessionsDelta = x.SessionsDelta,
        AmountDelta = x.AmountDelta,
        Remark = x.Remark,
        Status = x.Status,
        ReviewTicketNo = x.ReviewTicketNo,
        CompletedTime = x.CompletedTime,
        CreationTime = x.CreationTime
    };

    /// <summary>
    /// Writes to the current tenant's settings when a tenant is set. On the host, with no tenant,
    /// the value becomes the global setting that applies to every tenant without its own value.
    /// </summary>
    private async Task SetAsync(string name, string value)
    {
        if (_currentTenant.Id.HasValue)
        {
            await _settingManager.SetForTenantAsync(_currentTenant.Id.Value, name, value);
        }
        else
        {
            await _settingManager.SetGlobalAsync(name, value);
        }
    }
}
