/*
 * Builds a ConsumptionRules snapshot from nine settings read one at a time through ABP's setting
 * provider. Each enum setting falls back to a fixed default when it is absent or unparsable. The
 * minutes and threshold values are parsed as integers and range-checked, and the approval flag is
 * parse-checked before use. Nothing is cached, so every ResolveAsync call reads the settings
 * again.
 */
using RenraTia.Education;
using System;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Settings;

namespace RenraTia.Education;

/// <summary>
/// 扣课策略解析器默认实现。
/// 从 ABP 设置系统中读取扣课规则配置，无配置时返回默认值。
/// 设置项名称前缀统一为 <c>RenraTia.Education.Consumption.*</c>。
/// </summary>
public class ConsumptionPolicy : IConsumptionPolicy, ITransientDependency
{
    private readonly ISettingProvider _settingProvider;

    public ConsumptionPolicy(ISettingProvider settingProvider)
    {
        _settingProvider = settingProvider;
    }

    /// <summary>
    /// 将设置系统中的配置值解析为 <see cref="ConsumptionRules"/> 实体。
    /// 枚举值与设置值的映射采用大小写不敏感匹配：
    /// DeductUnitKind -> RenraTia.Education.Consumption.DeductUnit
    /// DeductTimingKind -> RenraTia.Education.Consumption.DeductTiming
    /// AbsencePolicyKind -> RenraTia.Education.Consumption.AbsencePolicy
    /// LeavePolicyKind -> RenraTia.Education.Consumption.LeavePolicy
    /// MakeupPolicyKind -> RenraTia.Education.Consumption.MakeupPolicy
    /// ExpiryPolicyKind -> RenraTia.Education.Consumption.ExpiryPolicy
    /// 单课时时长 -> RenraTia.Education.Consumption.UnitMinutes (int, 5-600)
    /// 余额告警阈值 -> RenraTia.Education.Consumption.BalanceAlertThreshold (int, 0-100)
    /// 手动调整是否需要审批 -> RenraTia.Education.Consumption.ManualAdjustRequiresApproval (bool)
    /// </summary>
    public async Task<ConsumptionRules> ResolveAsync(CancellationToken cancellationToken = default)
    {
        // Names match regardless of case, so "atsignin" and "AtSignIn" give the same timing. A
        // null or unknown value takes the default passed as the second argument.
        var deductUnit = ParseEnum(await GetAsync("RenraTia.Education.Consumption.DeductUnit"), ConsumptionDeductUnitKind.Session);
        var timing = ParseEnum(await GetAsync("RenraTia.Education.Consumption.DeductTiming"), ConsumptionDeductTimingKind.AtSignIn);
        var absence = ParseEnum(await GetAsync("RenraTia.Education.Consumption.AbsencePolicy"), AbsencePolicyKind.KeepConsumed);
        var leave = ParseEnum(await GetAsync("RenraTia.Education.Consumption.LeavePolicy"), LeavePolicyKind.KeepConsumed);
        var makeup = ParseEnum(await GetAsync("RenraTia.Education.Consumption.MakeupPolicy"), MakeupPolicyKind.MakeupForFree);
        var expiry = ParseEnum(await GetAsync("RenraTia.Education.Consumption.ExpiryPolicy"), ExpiryPolicyKind.LeaveAlone);

        // A missing or non-numeric value leaves unitMinutes at 0, which is below 5 and becomes 45.
        // For example, null gives 0 and then 45, while "90" stays 90.
        int.TryParse(await GetAsync("RenraTia.Education.Consumption.UnitMinutes"), out var unitMinutes);
        // A missing or non-numeric threshold takes the default of 3, as do parsed values outside
        // the range, such as 150 or -1. An explicit "0" is kept.
        var alertOk = int.TryParse(await GetAsync("RenraTia.Education.Consumption.BalanceAlertThreshold"), out var alertThreshold);
        var approveRaw = await GetAsync("RenraTia.Education.Consumption.ManualAdjustRequiresApproval");
        // approveOk separates "not set or not a bool" from an explicit false. Only a readable
        // "false" turns approval off; any other value keeps approval required.
        var approveOk = bool.TryParse(approveRaw, out var approveVal);

        return new ConsumptionRules
        {
            DeductUnit = deductUnit,
            UnitMinutes = unitMinutes >= 5 && unitMinutes <= 600 ? unitMinutes : 45,
            DeductTiming = timing,
            Absence = absence,
            Leave = leave,
            Makeup = makeup,
            Expiry = expiry,
            BalanceAlertThreshold = alertOk && alertThreshold >= 0 && alertThreshold <= 100 ? alertThreshold : 3,
            ManualAdjustRequiresApproval = approveOk ? approveVal : true
        };
    }

    private async Task<string?> GetAsync(string name) => await _settingProvider.GetOrNullAsync(name);

    /// <summary>
    /// Every enum setting shares this default-on-failure rule, and the struct, Enum constraint
    /// limits T to enum types.
    /// </summary>
    private static T ParseEnum<T>(string? value, T fallback) where T : struct, Enum
        => Enum.TryParse<T>(value, true, out var result) ? result : fallback;
}
