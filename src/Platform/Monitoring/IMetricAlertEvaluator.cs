namespace RenraTia.Platform.Monitoring;

/// <summary>
/// 指标告警判定器。
/// </summary>
public interface IMetricAlertEvaluator
{
    /// <summary>
    /// 判定一次所有指标规则，必要时创建告警记录并发通知。
    /// </summary>
    Task<MetricAlertEvaluateResult> EvaluateOnceAsync(CancellationToken cancellationToken = default);
}
