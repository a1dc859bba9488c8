/*
 * Reads the two-factor policy and the issuer name from settings, and applies the policy to a given
 * user. IsRequiredForAsync relies on GetPolicyAsync, which already turns missing or invalid values
 * into the optional policy, so its switch only ever sees 0, 1 or 2.
 */
using System.Threading.Tasks;
using RenraTia.Security;
using Microsoft.AspNetCore.Identity;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Identity;
using Volo.Abp.Settings;

namespace RenraTia.Security;

/// <summary>
/// 管理员双因素策略提供方的默认实现。
/// 策略由设置项承载：RenraTia.Security.TwoFactor.Policy（0 不强制 / 1 仅管理员 / 2 全员），
/// 签发者由 RenraTia.Security.TwoFactor.Issuer 承载；管理员角色固定为 admin。
/// </summary>
public class TwoFactorPolicyProvider : ITwoFactorPolicyProvider, ITransientDependency
{
    /// <summary>管理员角色名（种子固定）。</summary>
    public const string AdminRoleName = "admin";

    /// <summary>不强制。</summary>
    public const int PolicyOptional = 0;
    /// <summary>管理员须启用。</summary>
    public const int PolicyAdmins = 1;
    /// <summary>全员须启用。</summary>
    public const int PolicyEveryone = 2;

    private readonly ISettingProvider _settingProvider;
    private readonly IdentityUserManager _userManager;

    public TwoFactorPolicyProvider(ISettingProvider settingProvider, IdentityUserManager userManager)
    {
        _settingProvider = settingProvider;
        _userManager = userManager;
    }

    /// <inheritdoc />
    public async Task<int> GetPolicyAsync()
    {
        var raw = await _settingProvider.GetOrNullAsync("RenraTia.Security.TwoFactor.Policy");
        // Non-numeric or out-of-range values fall back to optional: "3" or "abc" both give 0, so a
        // bad setting never makes 2FA mandatory.
        return int.TryParse(raw, out var policy) && policy is >= PolicyOptional and <= PolicyEveryone
            ? policy
            : PolicyOptional;
    }

    /// <inheritdoc />
    public async Task<bool> IsRequiredForAsync(IdentityUser user)
    {
        var policy = await GetPolicyAsync();
        // Only the admins policy needs a role lookup. The other two policies decide without
        // looking at the user.
        return policy switch
        {
            PolicyAdmins => await _userManager.IsInRoleAsync(user, AdminRoleName),
            PolicyEveryone => true,
            _ => false
        };
    }

    /// <inheritdoc />
    public async Task<string> GetIssuerAsync()
    {
        var raw = await _settingProvider.GetOrNullAsync("RenraTia.Security.TwoFactor.Issuer");
        // A blank or missing setting falls back to "RenraTia". This value becomes the issuer in
        // the otpauth URI that TwoFactorAppService builds.
        return string.IsNullOrWhiteSpace(raw) ? "RenraTia" : raw;
    }
}
