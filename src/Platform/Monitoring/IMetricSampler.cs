/*
 * One cancellable sampling call returns the sample it took as a MetricSampleDto.
 */
namespace RenraTia.Platform.Monitoring;

/// <summary>
/// 指标采样器：采集 CPU / 内存 / 磁盘 / 线程 / 进程等运行时指标写入时序表。
/// </summary>
public interface IMetricSampler
{
    Task<MetricSampleDto> SampleAsync(CancellationToken cancellationToken = default);
}
