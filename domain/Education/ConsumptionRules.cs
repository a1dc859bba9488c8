/*
 * The consumption rules of a school (settings "RenraTia.Education.Consumption.*") and what they
 * charge for one student's attendance at one lesson.
 */
using Volo.Abp.Settings;

namespace RenraTia.Education;

public interface IConsumptionPolicy
{
    Task<ConsumptionRules> ResolveAsync(CancellationToken cancellationToken = default);
}

/// <summary>What one attendance costs: sessions and amount, and whether the balance is charged at all.</summary>
public record ConsumptionDecision(int Sessions, decimal Amount, bool Consume);

public class ConsumptionRules
{
    public ConsumptionDeductUnitKind DeductUnit { get; set; }
    public int UnitMinutes { get; set; }
    public ConsumptionDeductTimingKind DeductTiming { get; set; }
    public AbsencePolicyKind Absence { get; set; }
    public LeavePolicyKind Leave { get; set; }
    public MakeupPolicyKind Makeup { get; set; }
    public ExpiryPolicyKind Expiry { get; set; }
    public int BalanceAlertThreshold { get; set; }
    public bool ManualAdjustRequiresApproval { get; set; }

    /// <summary>
    /// Attended and late students are charged; absence, leave and makeup as the policies say. One lesson is one
    /// session, or by minutes the lesson's length in units rounded up (at least one). Stored-value billing is
    /// charged the sessions at the course's unit price, sessions plus amount billing both, the others sessions.
    /// </summary>
    public ConsumptionDecision Evaluate(AttendanceStatus status, int lessonMinutes, CourseBillingType billingType, decimal unitPrice)
    {
        var consume = status switch
        {
            AttendanceStatus.Absent => Absence == AbsencePolicyKind.KeepConsumed,
            AttendanceStatus.Leave => Leave == LeavePolicyKind.KeepConsumed,
            AttendanceStatus.Makeup => Makeup == MakeupPolicyKind.Consume,
            _ => true
        };
        if (!consume)
        {
            return new ConsumptionDecision(0, 0m, false);
        }

        var sessions = DeductUnit == ConsumptionDeductUnitKind.Minutes
            ? Math.Max(1, (int)Math.Ceiling(lessonMinutes / (decimal)UnitMinutes))
            : 1;
        return billingType switch
        {
            CourseBillingType.Recharge => new ConsumptionDecision(0, sessions * unitPrice, true),
            CourseBillingType.Mixed => new ConsumptionDecision(sessions, sessions * unitPrice, true),
            _ => new ConsumptionDecision(sessions, 0m, true)
        };
    }
}

public class ConsumptionSettingDefinitionProvider : SettingDefinitionProvider
{
    public override void Define(ISettingDefinitionContext context)
    {
        const string prefix = "RenraTia.Education.Consumption.";
        context.Add(
            new SettingDefinition(prefix + "DeductUnit", nameof(ConsumptionDeductUnitKind.Session)),
            new SettingDefinition(prefix + "UnitMinutes", "45"),
            new SettingDefinition(prefix + "DeductTiming", nameof(ConsumptionDeductTimingKind.AtSignIn)),
            new SettingDefinition(prefix + "AbsencePolicy", nameof(AbsencePolicyKind.KeepConsumed)),
            new SettingDefinition(prefix + "LeavePolicy", nameof(LeavePolicyKind.KeepConsumed)),
            new SettingDefinition(prefix + "MakeupPolicy", nameof(MakeupPolicyKind.MakeupForFree)),
            new SettingDefinition(prefix + "ExpiryPolicy", nameof(ExpiryPolicyKind.LeaveAlone)),
            new SettingDefinition(prefix + "BalanceAlertThreshold", "3"),
            new SettingDefinition(prefix + "ManualAdjustRequiresApproval", "true"));
    }
}
