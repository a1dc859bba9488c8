/*
 * Builds monthly tenant billing statements by delegating to the statement service; the string the
 * service returns becomes this run's result text.
 */
using RenraTia.Platform.Saas;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform;

/// <summary>
/// 月度账单生成任务 — 每月 1 日汇总上一个月的已收款订单，生成租户账单并发送站内信。
/// 幂等 — 已发送的账单不会再次发送。
/// </summary>
[ExposeServices(typeof(IScheduledJobExecutor))]
public class MonthlyBillingStatementJobExecutor : IScheduledJobExecutor, ITransientDependency
{
    private readonly IMonthlyBillingStatementService _statementService;

    public MonthlyBillingStatementJobExecutor(IMonthlyBillingStatementService statementService)
    {
        _statementService = statementService;
    }

    public string Key => "subscription-monthly-bill";

    public string DisplayName => "月度账单生成";

    public string Description => "每月 1 日汇总上一个月的已收款订单，生成租户账单并发送站内信。已发送的账单不会重复发（幂等）。";

    public System.Threading.Tasks.Task<string> ExecuteAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        // The service task is returned directly, so any exception it raises reaches the runner,
        // which records it as a failed run.
        return _statementService.GenerateAsync(null, true);
    }
}
