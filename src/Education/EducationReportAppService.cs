/*
 * Serves the teacher-pay, class-fill and renewal reports. Each endpoint normalizes the requested
 * date range against the current clock and resolves the list of class Ids the caller may see. It
 * then hands range, filters and that list to EducationReportCalculator, which does all
 * aggregation. The class list is the only scoping passed down, and null tells the calculator not
 * to restrict classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Education;

/// <summary>
/// 教育数据报表服务：把分散在排课、考勤、报名订单、课程班等模块中的教育数据
/// 聚合成可查询的老师课酬、班级满班率和续费预警报表。
/// </summary>
public class EducationReportAppService : RenraTiaAppService, IEducationReportAppService
{
    private readonly EducationReportCalculator _calculator;
    private readonly IRepository<CourseClass, Guid> _classRepository;
    private readonly EducationDataScopeProvider _dataScope;

    public EducationReportAppService(
        EducationReportCalculator calculator,
        IRepository<CourseClass, Guid> classRepository,
        EducationDataScopeProvider dataScope)
    {
        _calculator = calculator;
        _classRepository = classRepository;
        _dataScope = dataScope;
    }

    /// <summary>
    /// 查询老师课酬报表；按“上课归属”统计，课程班当前负责老师会作为班级快照参与统计。
    /// </summary>
    [Authorize("RenraTia.EducationReports.TeacherPay")]
    public virtual async Task<TeacherPayReportDto> GetTeacherPayAsync(GetEducationReportInput input)
    {
        var (start, end) = EnrollmentFinanceRange.Resolve(input.StartDate, input.EndDate, Clock.Now);
        // Class Ids are resolved on every call, so a scope or term change applies right away.
        return await _calculator.BuildTeacherPayAsync(start, end, input.FilterText, await ResolveClassIdsAsync(input));
    }

    /// <summary>
    /// 查询指定老师的课酬明细，主要用于报表下钻查看每节课的课酬和考勤统计。
    /// </summary>
    [Authorize("RenraTia.EducationReports.TeacherPay")]
    public virtual async Task<List<TeacherPayLessonRowDto>> GetTeacherPayDetailAsync(Guid teacherId, GetEducationReportInput input)
    {
        var (start, end) = EnrollmentFinanceRange.Resolve(input.StartDate, input.EndDate, Clock.Now);
        // The drill-down uses the same scoped class list as the summary report, so its rows stay
        // within the classes the summary covers.
        return await _calculator.BuildTeacherPayDetailAsync(teacherId, start, end, await ResolveClassIdsAsync(input));
    }

    /// <summary>
    /// 查询班级满班率报表；满班率按班级有效学员数/开班人数计算。
    /// </summary>
    [Authorize("RenraTia.EducationReports")]
    public virtual async Task<ClassFillReportDto> GetClassFillAsync(GetEducationReportInput input)
    {
        var (start, end) = EnrollmentFinanceRange.Resolve(input.StartDate, input.EndDate, Clock.Now);
        return await _calculator.BuildClassFillAsync(start, end, input.FilterText, await ResolveClassIdsAsync(input));
    }

    /// <summary>
    /// 查询续费预警报表，按次卡剩余课时和学期卡到期时间筛选需要运营跟进的学员。
    /// </summary>
    [Authorize("RenraTia.EducationReports")]
    public virtual async Task<RenewalReportDto> GetRenewalAsync(GetEducationReportInput input)
    {
        var (start, end) = EnrollmentFinanceRange.Resolve(input.StartDate, input.EndDate, Clock.Now);
        // A missing GraceDays or one outside 1 to 365 falls back to 30. For example, 0 or 400
        // becomes 30, and 90 stays 90.
        var grace = input.GraceDays is > 0 and <= 365 ? input.GraceDays.Value : EducationReportCalculator.DefaultGraceDays;
        return await _calculator.BuildRenewalAsync(start, end, grace, input.FilterText, await ResolveClassIdsAsync(input));
    }

    /// <summary>
    /// 把数据范围与可选的学期/班级筛选收敛成班级 Id 列表；
    /// 未指定筛选且当前用户为全范围时返回 null 表示不限制。
    /// </summary>
    private async Task<List<Guid>?> ResolveClassIdsAsync(GetEducationReportInput input)
    {
        var queryable = await _classRepository.GetQueryableAsync();
        var scope = await _dataScope.ResolveAsync();
        // Scope is applied before the term filters, so a term filter can only narrow within
        // classes already visible.
        queryable = _dataScope.Apply(queryable, scope);
        // TermId takes precedence, so UnassignedTerm is ignored whenever a TermId is given.
        if (input.TermId.HasValue)
        {
            queryable = queryable.Where(c => c.TermId == input.TermId.Value);
        }
        else if (input.UnassignedTerm)
        {
            queryable = queryable.Where(c => c.TermId == null);
        }
        else if (scope.IsAll)
        {
            // Null is returned only when there is no term filter and the scope is full. A scoped
            // user always gets an explicit list, and an empty list yields empty reports.
            return null;
        }
        // Materializing here runs the class query once per report call.
        return await AsyncExecuter.ToListAsync(queryable.Select(c => c.Id));
    }
}
