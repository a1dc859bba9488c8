namespace RenraTia.Platform.Reporting;

/// <summary>
/// 报表订阅分发器：扫描到期的启用订阅，按触发时间生成快照报表文件并更新运行状态。
/// </summary>
public interface IReportSubscriptionDispatcher
{
    /// <summary>扫描并分发到期订阅。</summary>
    Task<string> DispatchDueAsync(CancellationToken cancellationToken = default);
}
