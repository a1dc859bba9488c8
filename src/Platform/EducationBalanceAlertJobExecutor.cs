/*
 * Runs the balance-alert sweep as a scheduled job. The executor keeps no state of its own and
 * hands the entire run to the injected scanner. Whatever the scanner's result prints becomes the
 * job's summary.
 */
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Education;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform;

/// <summary>
/// 课时余额预警巡检执行器：扫描全部租户，推送余额不足提醒并处理到期清零。
/// 可重复执行（幂等）。
/// </summary>
[ExposeServices(typeof(IScheduledJobExecutor))]
public class EducationBalanceAlertJobExecutor : IScheduledJobExecutor, ITransientDependency
{
    private readonly IBalanceAlertScanner _scanner;

    public EducationBalanceAlertJobExecutor(IBalanceAlertScanner scanner)
    {
        _scanner = scanner;
    }

    public string Key => "education-balance-alert";

    public string DisplayName => "课时余额预警巡检";

    public string Description =>
        "扫描全部租户：剩余课次低于阈值的学籍推送催费通知给主监护人；到期清零策略下把过期学籍余额清零并留流水。可重复执行（幂等）。";

    public async Task<string> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var result = await _scanner.ScanAsync(cancellationToken);
        // The job's summary text is the scanner result's ToString, so the scanner decides its
        // format.
        return result.ToString();
    }
}
