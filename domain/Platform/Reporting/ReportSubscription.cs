/*
 * A scheduled report subscription: on its cron schedule an export of its provider is queued as its
 * owner, who is notified in the inbox, and its recipients by e-mail.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Reporting;

/// <summary>
/// Most fields have public setters and are edited directly; only the tenant and the owner are fixed
/// after creation.
/// </summary>
public class ReportSubscription : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string Name { get; set; } = null!;
    public virtual string ProviderKey { get; set; } = null!;
    public virtual string CronExpression { get; set; } = null!;
    public virtual string? FilterText { get; set; }
    /// <summary>E-mail addresses separated by commas, semicolons or line breaks.</summary>
    public virtual string? Recipients { get; set; }
    public virtual bool IsEnabled { get; set; }
    public virtual Guid OwnerUserId { get; protected set; }
    /// <summary>
    /// The constructor does not set it; it stays null until MarkRun or a caller assigns it.
    /// </summary>
    public virtual DateTime? NextRunTime { get; set; }
    public virtual DateTime? LastRunTime { get; set; }
    public virtual int RunCount { get; set; }
    public virtual string? LastResult { get; set; }

    protected ReportSubscription()
    {
    }

    public ReportSubscription(Guid id, string name, string providerKey, string cronExpression, Guid ownerUserId,
        string? filterText, string? recipients, bool isEnabled) : base(id)
    {
        Name = name;
        ProviderKey = providerKey;
        CronExpression = cronExpression;
        OwnerUserId = ownerUserId;
        FilterText = filterText;
        Recipients = recipients;
        IsEnabled = isEnabled;
    }

    /// <summary>
    /// Called after a run. It advances RunCount, and LastResult keeps at most the first 512
    /// characters of the message.
    /// </summary>
    public void MarkRun(DateTime runTime, DateTime? nextRunTime, string message)
    {
        LastRunTime = runTime;
        NextRunTime = nextRunTime;
        RunCount++;
        LastResult = message.Length > 512 ? message[..512] : message;
    }

    public static IEnumerable<string> SplitRecipients(string? recipients)
    {
        return (recipients ?? string.Empty)
            .Split([',', ';', '，', '；', '\n', '\r', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }
}
