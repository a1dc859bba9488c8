/*
 * Streams the teacher pay report as rows of column-name to value dictionaries. The calculator
 * builds the whole report once for the resolved date range and teacher-name filter. A totals row
 * is yielded first, then one row per teacher item. The constructor only hands its dependencies to
 * the shared base type, which supplies Calculator, Enabled and ResolveRange.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using RenraTia.Education;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Authorization;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Exporting;

/// <summary>
/// 教务报表导出 - 教师课酬核算(含薪酬数据,OperationName 指向课酬权限,
/// 与其它教务导出区分)。汇总行教师列为"合计"。
/// </summary>
public class EducationTeacherPayExportProvider : EducationReportExportProviderBase
{
    public EducationTeacherPayExportProvider(
        EducationReportCalculator calculator,
        IClock clock,
        IAsyncQueryableExecuter asyncExecuter)
        : base(calculator, clock, asyncExecuter)
    {
    }

    public override string Key => "education-teacher-pay";

    /// <summary>
    /// Unlike the class fill export, this one names an operation, which ties the pay export to its
    /// own permission; only the tenant side may use it.
    /// </summary>
    public override ExportProviderDescriptor Descriptor => new(
        key: Key,
        displayName: "教务报表 - 课酬",
        description: "按教师汇总的课酬核算：已点名课节数、课时、到课人次、核算课酬与未配单价课节数。含薪酬数据，需课酬权限。",
        supportsDateRange: true,
        supportsFilterText: true,
        filterTextLabel: "教师姓名",
        allowedSides: MultiTenancySides.Tenant,
        operationName: "RenraTia.EducationReports.TeacherPay");

    public override async IAsyncEnumerable<Dictionary<string, object?>> ReadAsync(
        ExportRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // When the provider is disabled, the sequence ends empty, before any range is resolved or
        // report built.
        if (!Enabled)
        {
            yield break;
        }

        var (from, to) = ResolveRange(request);
        var report = await Calculator.BuildTeacherPayAsync(from, to, request.FilterText);

        // The totals row carries the same keys as each teacher row, with the teacher cell holding
        // the label for the total.
        yield return new Dictionary<string, object?>
        {
            ["教师"] = "合计",
            ["课节数"] = report.LessonCount,
            ["课时(小时)"] = report.TotalHours,
            ["到课人次"] = report.AttendeeCount,
            ["核算课酬(元)"] = report.TotalAmount,
            ["未配单价课节"] = report.UnpricedLessonCount
        };

        foreach (var item in report.Items)
        {
            yield return new Dictionary<string, object?>
            {
                ["教师"] = item.TeacherName,
                ["课节数"] = item.LessonCount,
                ["课时(小时)"] = item.TotalHours,
                ["到课人次"] = item.AttendeeCount,
                ["核算课酬(元)"] = item.Amount,
                ["未配单价课节"] = item.UnpricedLessonCount
            };
        }
    }
}
