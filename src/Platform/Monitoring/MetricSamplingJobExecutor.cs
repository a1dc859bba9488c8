/*
 * Scheduled job, exposed as IScheduledJobExecutor under the key metric-sampling. Each call takes
 * and stores one sample and reports CPU, working set and source in a single line.
 */
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Monitoring;

/// <summary>指标采样作业执行器（内置）：以 IScheduledJobExecutor 暴露（Key = metric-sampling），每轮采样一次并返回简要结果。</summary>
[ExposeServices(typeof (IScheduledJobExecutor))]
public class MetricSamplingJobExecutor : IScheduledJobExecutor, ITransientDependency
{
    private readonly IMetricSampler _sampler;

    public MetricSamplingJobExecutor(IMetricSampler sampler)
    {
        _sampler = sampler;
    }

    public string Key => "metric-sampling";

    public string DisplayName => "资源指标采样";

    public string Description => "每 5 分钟采样当前进程的 CPU/内存/GC/线程/数据库连接与体积，保留 7 天（P16-4）。多实例分别记录，按来源进程区分。";

    public async Task<string> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        MetricSampleDto sample = await _sampler.SampleAsync(cancellationToken);
        // CpuPercent is already rounded to one decimal and WorkingSetMb is in whole MB, so both
        // print as-is. A database outage still yields this summary, because the sampler stores
        // null database figures instead of failing.
        return $"已采样：CPU {sample.CpuPercent}%，内存 {sample.WorkingSetMb} MB，来源 {sample.Source}";
    }
}
