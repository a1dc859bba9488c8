/*
 * Reads and writes the login captcha mode, the password change policy and the two-factor policy as
 * string settings. Reads ask for the value for the current tenant, but writes always set the
 * global value. Each getter falls back to a default when the stored string is missing or does not
 * parse. Each setter rejects out-of-range input with a BusinessException before it writes
 * anything.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.SettingManagement;

namespace RenraTia.Platform;

[Authorize("RenraTia.SecuritySettings")]
public class SecuritySettingsAppService : RenraTiaAppService, ISecuritySettingsAppService
{
    /// <summary>
    /// The ABP Identity password setting names are held in constants so the getter and setter read
    /// and write the same keys.
    /// </summary>
    private const string AbpForcePeriodicChangePassword = "Abp.Identity.Password.ForceUsersToPeriodicallyChangePassword";
    private const string AbpPasswordChangePeriodDays = "Abp.Identity.Password.PasswordChangePeriodDays";

    private readonly ISettingManager _settingManager;

    public SecuritySettingsAppService(ISettingManager settingManager)
    {
        _settingManager = settingManager;
    }

    public async Task<int> GetLoginCaptchaModeAsync()
    {
        var raw = await _settingManager.GetOrNullForCurrentTenantAsync("RenraTia.Login.CaptchaMode");
        // A missing or non-numeric value gives mode 1. Unlike the two-factor getter, a stored
        // number outside 0 to 2 is returned as it is.
        return int.TryParse(raw, out var mode) ? mode : 1;
    }

    public async Task SetLoginCaptchaModeAsync(int mode)
    {
        // Only modes 0, 1 and 2 are accepted. For example, 3 throws and nothing is written.
        if (mode is < 0 or > 2)
        {
            throw new BusinessException("RenraTia:010002");
        }

        await _settingManager.SetGlobalAsync("RenraTia.Login.CaptchaMode", mode.ToString());
    }

    public async Task<PasswordPolicyDto> GetPasswordPolicyAsync()
    {
        var forcePeriodic = await _settingManager.GetOrNullForCurrentTenantAsync(AbpForcePeriodicChangePassword);
        var periodDays = await _settingManager.GetOrNullForCurrentTenantAsync(AbpPasswordChangePeriodDays);
        var forceOnFirstLogin = await _settingManager.GetOrNullForCurrentTenantAsync("RenraTia.Password.ForceChangeOnFirstLogin");

        // Both flags are true only when the value equals "true", ignoring case, so a missing value
        // means false. The period falls back to 90 when it is missing, non-numeric, zero or
        // negative; for example, a stored "0" gives 90.
        return new PasswordPolicyDto
        {
            ForcePeriodicChange = string.Equals(forcePeriodic, "true", StringComparison.OrdinalIgnoreCase),
            ChangePeriodDays = int.TryParse(periodDays, out var days) && days > 0 ? days : 90,
            ForceChangeOnFirstLogin = string.Equals(forceOnFirstLogin, "true", StringComparison.OrdinalIgnoreCase)
        };
    }

    public async Task SetPasswordPolicyAsync(PasswordPolicyDto input)
    {
        // The period must be from 1 to 3650 days. It is checked before any write, so an invalid
        // value leaves all three settings as they were.
        if (input.ChangePeriodDays < 1 || input.ChangePeriodDays > 3650)
        {
            throw new BusinessException("RenraTia:010003");
        }

        await _settingManager.SetGlobalAsync(AbpForcePeriodicChangePassword, input.ForcePeriodicChange ? "true" : "false");
        await _settingManager.SetGlobalAsync(AbpPasswordChangePeriodDays, input.ChangePeriodDays.ToString());
        await _settingManager.SetGlobalAsync("RenraTia.Password.ForceChangeOnFirstLogin", input.ForceChangeOnFirstLogin ? "true" : "false");
    }

    public async Task<int> GetTwoFactorPolicyAsync()
    {
        var raw = await _settingManager.GetOrNullForCurrentTenantAsync("RenraTia.Security.TwoFactor.Policy");
        // A stored value outside 0 to 2 also falls back to 0; for example, "5" gives 0.
        return int.TryParse(raw, out var policy) && policy is >= 0 and <= 2 ? policy : 0;
    }

    public async Task SetTwoFactorPolicyAsync(int policy)
    {
        // The range is the same as in the getter, and the exception carries a Reason entry for the
        // caller.
        if (policy is < 0 or > 2)
        {
            throw new BusinessException("RenraTia:010001")
                .WithData("Reason", "TwoFactorPolicy must be 0, 1 or 2");
        }

        await _settingManager.SetGlobalAsync("RenraTia.Security.TwoFactor.Policy", policy.ToString());
    }
}
