/*
 * Runs as a scheduled job that hands all the work to LoginSessionCloser and turns the returned
 * counts into a one-line result message. The executor keeps no state of its own, so what repeated
 * runs do depends only on the closer.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Platform;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Sessions;

/// <summary>
/// 登录会话超时收尾任务的执行器，JobKey = <c>login-session-timeout</c>。
/// 扫描“登录成功但未登出”且已超过无活动阈值的会话，按最后活动时间收尾（结束方式=超时），
/// 避免在线人数虚高、在线时长被拉偏。可重复执行（幂等，已收尾的跳过）。
/// </summary>
[ExposeServices(typeof(IScheduledJobExecutor))]
public class LoginSessionTimeoutJobExecutor : IScheduledJobExecutor, ITransientDependency
{
    private readonly LoginSessionCloser _closer;

    public LoginSessionTimeoutJobExecutor(LoginSessionCloser closer)
    {
        _closer = closer;
    }

    public string Key => "login-session-timeout";

    public string DisplayName => "登录会话超时收尾";

    public string Description =>
        "扫描最近 N 天内登录成功但未登出的会话：端侧心跳键已失效、且超过无活动阈值（默认 2 小时）的，按最后活动时间收尾（结束方式=超时），避免在线人数虚高、在线时长被拉偏。可重复执行（幂等）。";

    public async Task<string> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var summary = await _closer.CloseStaleSessionsAsync(cancellationToken);
        // Formats the threshold with at most one decimal in invariant culture, so 2 prints as "2"
        // and 1.5 as "1.5" whatever the server locale is.
        var h = summary.IdleTimeoutHours.ToString("0.#", CultureInfo.InvariantCulture);
        return summary.ClosedCount == 0
            ? $"扫描 {summary.ScannedCount} 条未关闭会话，均未超过 {h} 小时无活动阈值，无需收尾"
            : $"扫描 {summary.ScannedCount} 条未关闭会话，按最后活动时间收尾 {summary.ClosedCount} 条（阈值 {h} 小时）";
    }
}
