/*
 * One delivery of a rendered message on one channel (the message center's log and outbox): failed
 * deliveries keep their NextRetryTime until the outbox job resends them or their retries run out.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Messaging;

public enum MessageChannel
{
    Inbox = 0,
    Email = 1,
    Sms = 2,
    WeCom = 3,
    ReportPortal = 4
}

public enum MessageSendStatus
{
    Queuing = 0,
    Success = 1,
    Failed = 2,
    Skipped = 3
}

public class MessageLog : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>Resends after the first failure; the last failure is final.</summary>
    public const int MaxRetryCount = 3;

    public virtual Guid? TenantId { get; protected set; }
    public virtual string TemplateCode { get; protected set; } = null!;
    public virtual MessageChannel Channel { get; protected set; }
    public virtual string? Receiver { get; protected set; }
    public virtual string? Subject { get; protected set; }
    public virtual string? Content { get; protected set; }
    public virtual MessageSendStatus Status { get; protected set; }
    public virtual int RetryCount { get; protected set; }
    public virtual DateTime? SentTime { get; protected set; }
    public virtual DateTime? NextRetryTime { get; protected set; }
    public virtual string? ErrorMessage { get; protected set; }

    protected MessageLog()
    {
    }

    public MessageLog(Guid id, Guid? tenantId, string templateCode, MessageChannel channel, string? receiver, string? subject, string? content)
        : base(id)
    {
        TenantId = tenantId;
        TemplateCode = templateCode;
        Channel = channel;
        Receiver = receiver;
        Subject = subject;
        Content = content;
        Status = MessageSendStatus.Queuing;
    }

    public void MarkSent(DateTime now)
    {
        Status = MessageSendStatus.Success;
        SentTime = now;
        NextRetryTime = null;
        ErrorMessage = null;
    }

    public void MarkSkipped(string reason)
    {
        Status = MessageSendStatus.Skipped;
        ErrorMessage = reason;
        NextRetryTime = null;
    }

    /// <summary>A failure of a retry counts against the budget; the next try waits 1, 2, 4 ... minutes.</summary>
    public void MarkFailed(string error, DateTime now, bool isRetry)
    {
        if (isRetry)
        {
            RetryCount++;
        }
        Status = MessageSendStatus.Failed;
        ErrorMessage = error.Length > 1000 ? error[..1000] : error;
        NextRetryTime = RetryCount < MaxRetryCount ? now.AddMinutes(1 << RetryCount) : null;
    }
}
