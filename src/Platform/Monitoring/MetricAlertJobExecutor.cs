/*
 * Scheduled job, exposed only as IScheduledJobExecutor under the key metric-alert. Each call runs
 * one alert evaluation and returns the evaluator's text summary.
 */
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Monitoring;

/// <summary>指标告警作业执行器（内置）：以 IScheduledJobExecutor 暴露（Key = metric-alert），每轮调用告警评估器并返回结果摘要。</summary>
[ExposeServices(typeof (IScheduledJobExecutor))]
public class MetricAlertJobExecutor : IScheduledJobExecutor, ITransientDependency
{
    private readonly IMetricAlertEvaluator _evaluator;

    public MetricAlertJobExecutor(IMetricAlertEvaluator evaluator)
    {
        _evaluator = evaluator;
    }

    public string Key => "metric-alert";

    public string DisplayName => "指标阈值告警";

    public string Description => "每 5 分钟取最新采样评估告警规则：连续 N 点超阈值发站内信（规则配了邮箱/企业微信 Webhook 时同步走次要通道），恢复时通知，冷却期内不重复（P17-1/P17-3）。";

    public async Task<string> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        MetricAlertEvaluateResult result = await _evaluator.EvaluateOnceAsync(cancellationToken);
        // The cancellation token passes straight to the evaluator, and any exception it lets
        // through reaches the scheduler unchanged.
        return result.ToSummary();
    }
}
