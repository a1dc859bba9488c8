/*
 * The message center's contracts: a dispatcher that renders a template and delivers it on the
 * template's channel and the request's extra receivers, one sender per channel, the outbox that
 * resends failed deliveries, and the realtime push to a signed-in user.
 */
namespace RenraTia.Platform.Messaging;

public interface IMessageDispatcher
{
    Task<MessageSendResult> SendAsync(MessageSendRequest request);
}

public class MessageSendRequest
{
    public string TemplateCode { get; set; } = null!;
    /// <summary>The receiver on the template's own channel (a user id for in-app, a phone for SMS ...).</summary>
    public string Receiver { get; set; } = string.Empty;
    /// <summary>Also delivers the message to this user's inbox.</summary>
    public Guid? InAppReceiverUserId { get; set; }
    public Dictionary<MessageChannel, string> SecondaryReceivers { get; set; } = new();
    public Dictionary<string, object> Model { get; set; } = new();
}

public class MessageSendResult
{
    /// <summary>At least one channel delivered the message; failed channels are left to the outbox.</summary>
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}

public interface IMessageSender
{
    MessageChannel Channel { get; }
    Task<bool> IsConfiguredAsync();
    Task SendAsync(MessageSendingContext context);
}

public class MessageSendingContext
{
    public string Receiver { get; set; } = null!;
    public string Subject { get; set; } = null!;
    public string Content { get; set; } = null!;
    /// <summary>The message template, for channels that map it to a vendor template (SMS).</summary>
    public string? TemplateCode { get; set; }
}

public interface IMessageOutboxProcessor
{
    Task<MessageOutboxResult> ProcessPendingAsync(CancellationToken cancellationToken = default);
}

public class MessageOutboxResult
{
    /// <summary>Negative when another instance holds the outbox.</summary>
    public int Scanned { get; set; }
    public int Sent { get; set; }
    public int Failed { get; set; }

    /// <summary>Names failures only when there were some: the monitor marks a job whose result holds "失败" unhealthy.</summary>
    public override string ToString() => $"扫描 {Scanned} 条，重发成功 {Sent} 条" + (Failed > 0 ? $"，失败 {Failed} 条" : "");
}

public interface IRealtimeNotifier
{
    Task NotifyExportCompletedAsync(Guid? tenantId, Guid userId, RealtimeExportNotification notification);
}

public class RealtimeExportNotification
{
    public Guid JobId { get; set; }
    public string ProviderName { get; set; } = null!;
    public string? FileName { get; set; }
    public int? RowCount { get; set; }
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CompletedTime { get; set; }
}
