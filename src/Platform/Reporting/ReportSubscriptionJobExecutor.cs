/*
 * Exposes the report-subscription dispatch as a scheduled job, registered as an
 * IScheduledJobExecutor under the Key below. Each run passes the cancellation token to the
 * dispatcher and returns its summary text unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Platform;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Reporting;

/// <summary>
/// 定时报表订阅内建任务（Key <c>report-subscription</c>）：按各订阅行的 Cron 判断是否到期并执行。
/// 跨租户扫描逻辑见 <see cref="ReportSubscriptionDispatcher"/>。
/// </summary>
[ExposeServices(typeof(IScheduledJobExecutor))]
public class ReportSubscriptionJobExecutor : IScheduledJobExecutor, ITransientDependency
{
	private readonly IReportSubscriptionDispatcher _dispatcher;

	public ReportSubscriptionJobExecutor(IReportSubscriptionDispatcher dispatcher)
	{
		_dispatcher = dispatcher;
	}

	public string Key => "report-subscription";

	public string DisplayName => "报表订阅调度";

	public string Description =>
		"按各订阅自己的 Cron 判断是否到期：到期就入队一次导出任务并给订阅人发站内信/邮件。跨租户扫描，单条失败只记账不中断（幂等）。";

	public Task<string> ExecuteAsync(CancellationToken cancellationToken = default)
	{
		return _dispatcher.DispatchDueAsync(cancellationToken);
	}
}
