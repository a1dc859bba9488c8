/*
 * Base class for education report export providers. It gives subclasses the report calculator and
 * the clock, and ties Enabled to the education feature flag. It also resolves a request's time
 * range against the clock's current time and maps pay rate types to fixed Chinese export labels.
 */
using System;
using RenraTia.Education;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Exporting;

/// <summary>
/// 教育域报表导出数据源基础类。
/// 统一注入计算器与时钟，并按 <see cref="RenraTiaEducationFeature"/> 控制模块开关，
/// 未开通教育功能时数据源不可用。
/// </summary>
public abstract class EducationReportExportProviderBase : ExportProviderBase
{
    protected EducationReportCalculator Calculator { get; }

    protected IClock Clock { get; }

    /// <summary>
    /// This is evaluated on each access rather than cached when the provider is built.
    /// </summary>
    public override bool Enabled => RenraTiaEducationFeature.Enabled;

    /// <summary>
    /// The calculator and clock come from the subclass constructor; the queryable executer is
    /// handed straight to ExportProviderBase.
    /// </summary>
    protected EducationReportExportProviderBase(
        EducationReportCalculator calculator,
        IClock clock,
        IAsyncQueryableExecuter asyncExecuter)
        : base(asyncExecuter)
    {
        Calculator = calculator;
        Clock = clock;
    }

    /// <summary>
    /// 解析导出时间范围（以当前时间为基准解析请求中的起止时间）。
    /// </summary>
    protected (DateTime StartTime, DateTime EndExclusive) ResolveRange(ExportRequest request)
        => EnrollmentFinanceRange.Resolve(request.StartTime, request.EndTime, Clock.Now);

    /// <summary>
    /// 计价方式枚举的导出文本（导出列当前为纯中文口径，不复用前端国际化键）。
    /// </summary>
    protected static string RateTypeText(TeacherPayRateType rateType) => rateType switch
    {
        TeacherPayRateType.PerLesson => "每课次",
        TeacherPayRateType.PerHour => "每课时",
        TeacherPayRateType.PerPerson => "每人次",
        _ => rateType.ToString()
    };
}
