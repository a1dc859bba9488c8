/*
 * A metric alert rule: a metric of the newest sample against a threshold, alerting after N
 * consecutive violating samples (not again within the cooldown) and recovering on the first
 * sample back under it.
 */
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.Platform.Monitoring;

/// <summary>
/// The metric a rule reads from each sample; MetricAlertValueReader maps each kind to the matching
/// MetricSample field.
/// </summary>
public enum MetricAlertKind
{
    CpuPercent = 0,
    WorkingSetMb = 1,
    DbConnections = 2
}

/// <summary>
/// Evaluate's verdict for one sample; None covers both "nothing changed" and "violating, but held
/// back by the run length or the cooldown".
/// </summary>
public enum MetricAlertDecision
{
    None = 0,
    Alert = 1,
    Recover = 2
}

public class MetricAlertRule : CreationAuditedAggregateRoot<Guid>
{
    public virtual string Name { get; protected set; } = null!;
    public virtual MetricAlertKind MetricKind { get; protected set; }
    public virtual double Threshold { get; protected set; }
    public virtual int ConsecutivePoints { get; protected set; }
    public virtual int CooldownMinutes { get; protected set; }
    public virtual Guid? ReceiverUserId { get; protected set; }
    public virtual bool IsEnabled { get; protected set; }
    public virtual string? EmailReceiver { get; protected set; }
    public virtual string? WeComWebhook { get; protected set; }
    /// <summary>
    /// Length of the current run of violating samples. Any sample under the threshold resets it to
    /// zero. An alert does not reset it, so it keeps growing through a long violation.
    /// </summary>
    public virtual int ConsecutiveViolations { get; protected set; }
    public virtual bool IsAlerting { get; protected set; }
    /// <summary>
    /// Set by each Alert and not cleared by Recover, so the cooldown also holds back a new alert
    /// that comes soon after a recovery.
    /// </summary>
    public virtual DateTime? LastAlertTime { get; protected set; }

    protected MetricAlertRule()
    {
    }

    public MetricAlertRule(Guid id, string name, MetricAlertKind kind, double threshold, int consecutivePoints, int cooldownMinutes,
        Guid? receiverUserId, bool isEnabled, string? emailReceiver, string? weComWebhook) : base(id)
    {
        SetDetails(name, kind, threshold, consecutivePoints, cooldownMinutes, receiverUserId, isEnabled, emailReceiver, weComWebhook);
    }

    public void SetDetails(string name, MetricAlertKind kind, double threshold, int consecutivePoints, int cooldownMinutes,
        Guid? receiverUserId, bool isEnabled, string? emailReceiver, string? weComWebhook)
    {
        Name = name;
        MetricKind = kind;
        Threshold = threshold;
        ConsecutivePoints = consecutivePoints;
        CooldownMinutes = cooldownMinutes;
        ReceiverUserId = receiverUserId;
        IsEnabled = isEnabled;
        EmailReceiver = emailReceiver;
        WeComWebhook = weComWebhook;
    }

    /// <summary>Takes one sample's verdict: Alert when the run of violations reaches ConsecutivePoints outside the cooldown, Recover when an alerting rule is back under the threshold.</summary>
    public MetricAlertDecision Evaluate(bool violation, DateTime now)
    {
        // A non-violating sample ends the run. It yields Recover only once, because IsAlerting is
        // cleared here and the next healthy sample finds it false.
        if (!violation)
        {
            ConsecutiveViolations = 0;
            if (!IsAlerting)
            {
                return MetricAlertDecision.None;
            }
            IsAlerting = false;
            return MetricAlertDecision.Recover;
        }

        ConsecutiveViolations++;
        // Example with ConsecutivePoints 3 and CooldownMinutes 30: violations at 10:00, 10:01 and
        // 10:02 give None, None and Alert. Further violations give None until 10:32, when Alert
        // fires again while the rule is still alerting. A ConsecutivePoints of 0 or 1 alerts on
        // the first violation, since the counter is already 1 here.
        if (ConsecutiveViolations < ConsecutivePoints
            || (LastAlertTime.HasValue && now < LastAlertTime.Value.AddMinutes(CooldownMinutes)))
        {
            return MetricAlertDecision.None;
        }
        IsAlerting = true;
        LastAlertTime = now;
        return MetricAlertDecision.Alert;
    }
}

public static class MetricAlertValueReader
{
    /// <summary>
    /// Returns null for a kind it does not know and for a sample without a DB connection count; the
    /// long working set is widened to double.
    /// </summary>
    public static double? GetValue(MetricSample sample, MetricAlertKind kind) => kind switch
    {
        MetricAlertKind.CpuPercent => sample.CpuPercent,
        MetricAlertKind.WorkingSetMb => sample.WorkingSetMb,
        MetricAlertKind.DbConnections => sample.DbConnections,
        _ => null
    };
}
