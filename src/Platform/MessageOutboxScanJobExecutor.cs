/*
 * Dispatches pending outbox messages by handing one batch pass to the outbox processor and turning
 * its result into the run's result text.
 */
using RenraTia.Platform.Messaging;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform;

/// <summary>
/// 消息 Outbox 扫描任务 — 把待投递的消息批量发出，
/// 失败的按退避策略重试，超过上限转终态失败。
/// 另一实例正在处理时本轮跳过。
/// </summary>
[ExposeServices(typeof(IScheduledJobExecutor))]
public class MessageOutboxScanJobExecutor : IScheduledJobExecutor, ITransientDependency
{
    private readonly IMessageOutboxProcessor _outboxProcessor;

    public MessageOutboxScanJobExecutor(IMessageOutboxProcessor outboxProcessor)
    {
        _outboxProcessor = outboxProcessor;
    }

    public string Key => "message-outbox-scan";

    public string DisplayName => "消息 Outbox 扫描";

    public string Description => "把状态为「待投递」的消息按批次发出；失败的消息按退避策略自动重试，超过上限转终态失败。可重复执行（幂等）。";

    public async System.Threading.Tasks.Task<string> ExecuteAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var result = await _outboxProcessor.ProcessPendingAsync(cancellationToken);
        // A negative Scanned count is how the processor reports that another instance holds the
        // batch, so the run reports a skip instead of counts.
        return result.Scanned < 0
            ? "另一实例正在处理 Outbox，本轮跳过"
            : result.ToString();
    }
}
