/*
 * Defines one asynchronous, cancellable operation that runs a single report subscription and
 * yields a run result DTO.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RenraTia.Platform.Reporting;

/// <summary>
/// 把单个订阅配置变成一次可见的运行记录。
/// </summary>
public interface IReportSubscriptionRunner
{
    Task<ReportSubscriptionRunResultDto> RunAsync(ReportSubscription subscription, CancellationToken cancellationToken = default);
}
