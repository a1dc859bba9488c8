/*
 * Streams the renewal-rate report as spreadsheet rows. The requested range is resolved first. The
 * shared calculator then builds the report for that range, using a 30-day renewal window and the
 * request's filter text. The result becomes one total row followed by one row per class, and every
 * row uses the same six column keys so the sheet's columns stay aligned.
 */
using RenraTia.Education;

namespace RenraTia.Platform.Exporting;

/// <summary>
/// 教务报表 Excel 导出提供器 · 续费分析（按班级）。
/// 区间内有效期到期的学籍，到期后 30 天内再报读一个活跃学籍且该报读有已实收，即算续费。
/// </summary>
public class EducationRenewalExportProvider : EducationReportExportProviderBase
{
    public EducationRenewalExportProvider(
        RenraTia.Education.EducationReportCalculator calculator,
        Volo.Abp.Timing.IClock clock,
        Volo.Abp.Linq.IAsyncQueryableExecuter asyncExecuter)
        : base(calculator, clock, asyncExecuter)
    {
    }

    public override string Key => "education-renewal";

    public override ExportProviderDescriptor Descriptor => new(
        "education-renewal",
        "教务报表 - 续费率",
        "区间内有效期到期的学籍及其续报结果（到期后 30 天内再报读且已实收算续费），按班级归集。",
        true,
        true,
        "班级名称",
        Volo.Abp.MultiTenancy.MultiTenancySides.Tenant,
        null);

    public override async System.Collections.Generic.IAsyncEnumerable<System.Collections.Generic.Dictionary<string, object?>> ReadAsync(
        ExportRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] System.Threading.CancellationToken cancellationToken = default)
    {
        // A disabled provider yields no rows, so the export comes out empty instead of failing.
        if (!Enabled)
        {
            yield break;
        }

        // Start and end come from the request's times through the base class's range resolution.
        var (start, end) = ResolveRange(request);

        // 按班级聚合：每班到期学籍数、续费学生数、续费率、续费实收。
        RenewalReportDto report = await Calculator.BuildRenewalAsync(
            start,
            end,
            EducationReportCalculator.DefaultGraceDays,
            request.FilterText);

        // The total row is yielded first, so it heads the sheet even when report.Items is empty.
        yield return new System.Collections.Generic.Dictionary<string, object?>
        {
            ["班级"] = "合计",
            ["到期学籍数"] = report.ExpiredEnrollmentCount,
            ["到期学员数"] = report.ExpiredStudentCount,
            ["续费学员数"] = report.RenewedStudentCount,
            ["续费率(%)"] = report.RenewalRate,
            ["续费实收(元)"] = report.RenewalAmount
        };

        foreach (RenewalRowDto row in report.Items)
        {
            // Class rows leave the renewal amount null, so only the total row carries that figure.
            yield return new System.Collections.Generic.Dictionary<string, object?>
            {
                ["班级"] = row.ClassName,
                ["到期学籍数"] = row.ExpiredEnrollmentCount,
                ["到期学员数"] = row.ExpiredStudentCount,
                ["续费学员数"] = row.RenewedStudentCount,
                ["续费率(%)"] = row.RenewalRate,
                ["续费实收(元)"] = null
            };
        }
    }
}
