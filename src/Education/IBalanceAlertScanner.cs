/*
 * One cancellable scan call reports its outcome as a BalanceAlertScanResult.
 */
namespace RenraTia.Education;

/// <summary>
/// 余额预警扫描器：周期扫描家长维度月度余额，为低于阈值的账户生成站内通知。
/// </summary>
public interface IBalanceAlertScanner
{
    Task<BalanceAlertScanResult> ScanAsync(CancellationToken cancellationToken = default);
}
