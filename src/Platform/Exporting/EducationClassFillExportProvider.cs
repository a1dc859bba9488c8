/*
 * Streams the class capacity report. The calculator builds it once from the resolved date range
 * and filter text. A totals row is yielded first, then one row per class, each a dictionary keyed
 * by column name. The provider keeps no state of its own and relies on the base type for
 * Calculator, Enabled and ResolveRange.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using RenraTia.Education;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Exporting;

/// <summary>
/// 教务报表导出 - 班级容量满班率。不含"筹备中"班级;汇总行的班级名称、课程、
/// 任课教师与班级状态单元格留空。
/// </summary>
public class EducationClassFillExportProvider : EducationReportExportProviderBase
{
    public EducationClassFillExportProvider(
        EducationReportCalculator calculator,
        IClock clock,
        IAsyncQueryableExecuter asyncExecuter)
        : base(calculator, clock, asyncExecuter)
    {
    }

    public override string Key => "education-class-fill";

    /// <summary>
    /// operationName is left null here, so this export names no dedicated operation, unlike the
    /// teacher pay export.
    /// </summary>
    public override ExportProviderDescriptor Descriptor => new(
        key: Key,
        displayName: "教务报表 - 满班率",
        description: "班级容量与在读人数快照：不含筹备中班级；满班率 = 在读 / 容量。",
        supportsDateRange: true,
        supportsFilterText: true,
        filterTextLabel: "班级名称、班级号、课程或教师",
        allowedSides: MultiTenancySides.Tenant,
        operationName: null);

    public override async IAsyncEnumerable<Dictionary<string, object?>> ReadAsync(
        ExportRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A disabled provider yields no rows, not even the totals row.
        if (!Enabled)
        {
            yield break;
        }

        var (from, to) = ResolveRange(request);
        var report = await Calculator.BuildClassFillAsync(from, to, request.FilterText);

        // Text columns that have no total are set to null rather than left out, so the totals row
        // keeps the same eight keys as every class row.
        yield return new Dictionary<string, object?>
        {
            ["班级号"] = "合计",
            ["班级名称"] = null,
            ["课程"] = null,
            ["任课教师"] = null,
            ["容量"] = report.CapacityTotal,
            ["在读人数"] = report.EnrolledTotal,
            ["满班率(%)"] = report.FillRate,
            ["班级状态"] = null
        };

        foreach (var item in report.Items)
        {
            yield return new Dictionary<string, object?>
            {
                ["班级号"] = item.ClassNo,
                ["班级名称"] = item.ClassName,
                ["课程"] = item.CourseName,
                ["任课教师"] = item.TeacherName,
                ["容量"] = item.Capacity,
                ["在读人数"] = item.EnrolledCount,
                ["满班率(%)"] = item.FillRate,
                ["班级状态"] = item.Status switch
                {
                    ClassStatus.Open => "已开班",
                    ClassStatus.Closed => "已结班",
                    _ => "筹备中"
                }
            };
        }
    }
}
