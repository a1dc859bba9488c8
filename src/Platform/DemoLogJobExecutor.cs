/*
 * Minimal executor registered under the key demo-log. It only writes a timestamped heartbeat line
 * to the application log and returns that same line as its run result, so the scheduler's pick-up,
 * execution and recording path can be checked without touching business data.
 */
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform;

/// <summary>
/// 内置示例任务：往应用日志写一条带时间戳的记录。
/// 用来在不依赖任何业务的前提下，验证"管理后台加一条定时任务"这件事能跑通。
/// </summary>
[ExposeServices(typeof(IScheduledJobExecutor))]
public class DemoLogJobExecutor : IScheduledJobExecutor, ITransientDependency
{
    private readonly ILogger<DemoLogJobExecutor> _logger;

    public DemoLogJobExecutor(ILogger<DemoLogJobExecutor> logger)
    {
        _logger = logger;
    }

    public string Key => "demo-log";

    public string DisplayName => "示例日志任务";

    public string Description => "向应用日志写一条带时间戳的记录，用于验证定时任务链路。";

    public System.Threading.Tasks.Task<string> ExecuteAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var message = $"定时任务心跳：{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}";
        _logger.LogInformation(message);
        return System.Threading.Tasks.Task.FromResult(message);
    }
}
