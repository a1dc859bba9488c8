/*
 * Lets a signed-in user set up, enable and disable authenticator-app sign-in, and lets permitted
 * users reset another account. The expected flow is GetSetupAsync, which creates or reuses a key
 * and shows it. EnableAsync then takes a code from the app, switches 2FA on and hands out recovery
 * codes. Disabling and the cross-user reset share one revocation step that turns 2FA off, rotates
 * the key and clears the recovery codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using RenraTia.Permissions;
using RenraTia.Security;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Identity;

namespace RenraTia.Security;

/// <summary>
/// 双因素验证应用服务（RFC 6238 TOTP）。
/// 除 <see cref="ResetForUserAsync"/> 外，全部操作仅作用于当前登录用户；
/// 跨用户重置需 RenraTia.TwoFactor.ResetOthers 权限。
/// </summary>
public class TwoFactorAppService : RenraTiaAppService, ITwoFactorAppService
{
    /// <summary>备份码张数。</summary>
    private const int RecoveryCodeCount = 10;

    private readonly IdentityUserManager _userManager;
    private readonly ITwoFactorPolicyProvider _policyProvider;

    public TwoFactorAppService(IdentityUserManager userManager, ITwoFactorPolicyProvider policyProvider)
    {
        _userManager = userManager;
        _policyProvider = policyProvider;
    }

    /// <inheritdoc />
    public virtual async Task<TwoFactorStatusDto> GetStatusAsync()
    {
        var user = await GetCurrentUserAsync();
        var key = await _userManager.GetAuthenticatorKeyAsync(user);
        return new TwoFactorStatusDto
        {
            Enabled = await _userManager.GetTwoFactorEnabledAsync(user),
            HasAuthenticator = !string.IsNullOrWhiteSpace(key),
            RecoveryCodesLeft = await _userManager.CountRecoveryCodesAsync(user),
            Policy = await _policyProvider.GetPolicyAsync(),
            Required = await _policyProvider.IsRequiredForAsync(user),
            CanResetOthers = await AuthorizationService.IsGrantedAsync("RenraTia.TwoFactor.ResetOthers")
        };
    }

    /// <inheritdoc />
    public virtual async Task<TwoFactorSetupDto> GetSetupAsync()
    {
        var user = await GetCurrentUserAsync();
        if (await _userManager.GetTwoFactorEnabledAsync(user))
        {
            throw new UserFriendlyException(L["TwoFactor:AlreadyEnabled"]);
        }

        // An existing key is reused, so opening setup again before enabling keeps the entry the
        // app has already scanned. A new key is generated only when none exists.
        var key = await _userManager.GetAuthenticatorKeyAsync(user);
        if (string.IsNullOrWhiteSpace(key))
        {
            await _userManager.ResetAuthenticatorKeyAsync(user);
            key = await _userManager.GetAuthenticatorKeyAsync(user);
        }

        // Stops the URI below from being built with an empty secret if the reset produced no key.
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new UserFriendlyException(L["TwoFactor:SetupFailed"]);
        }

        var issuer = await _policyProvider.GetIssuerAsync();
        var accountName = user.UserName ?? user.Email ?? user.Id.ToString();

        // The URI carries the raw key without spaces, while Secret is grouped for manual typing.
        // The URI fixes SHA1, 6 digits and a 30-second period.
        return new TwoFactorSetupDto
        {
            Secret = FormatKey(key),
            Issuer = issuer,
            AccountName = accountName,
            OtpAuthUri = $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(accountName)}" +
                         $"?secret={key}&issuer={Uri.EscapeDataString(issuer)}&algorithm=SHA1&digits=6&period=30"
        };
    }

    /// <inheritdoc />
    public virtual async Task<TwoFactorEnabledDto> EnableAsync(EnableTwoFactorInput input)
    {
        var user = await GetCurrentUserAsync();
        if (await _userManager.GetTwoFactorEnabledAsync(user))
        {
            throw new UserFriendlyException(L["TwoFactor:AlreadyEnabled"]);
        }

        // Checking a code before switching 2FA on shows that the app holds the key stored during
        // setup.
        var codeOk = await _userManager.VerifyTwoFactorTokenAsync(
            user,
            TokenOptions.DefaultAuthenticatorProvider,
            NormalizeCode(input.Code));
        if (!codeOk)
        {
            throw new UserFriendlyException(L["TwoFactor:InvalidCode"]);
        }

        (await _userManager.SetTwoFactorEnabledAsync(user, true)).CheckErrors();
        // Recovery codes are created only after enabling succeeds and are returned just this once.
        // A null result becomes an empty list.
        var recoveryCodes = await _userManager.GenerateNewTwoFactorRecoveryCodesAsync(user, RecoveryCodeCount);

        return new TwoFactorEnabledDto
        {
            RecoveryCodes = recoveryCodes?.ToList() ?? new List<string>()
        };
    }

    /// <inheritdoc />
    public virtual async Task DisableAsync(DisableTwoFactorInput input)
    {
        var user = await GetCurrentUserAsync();
        if (!await _userManager.GetTwoFactorEnabledAsync(user))
        {
            throw new UserFriendlyException(L["TwoFactor:NotEnabled"]);
        }

        // Either the password or a current authenticator code is enough. Blank inputs are skipped
        // without calling the user manager.
        var passwordOk = !string.IsNullOrWhiteSpace(input.Password)
                         && await _userManager.CheckPasswordAsync(user, input.Password);
        var codeOk = !string.IsNullOrWhiteSpace(input.Code)
                     && await _userManager.VerifyTwoFactorTokenAsync(
                         user,
                         TokenOptions.DefaultAuthenticatorProvider,
                         NormalizeCode(input.Code));
        if (!passwordOk && !codeOk)
        {
            throw new UserFriendlyException(L["TwoFactor:DisableVerifyFailed"]);
        }

        await RevokeAuthenticatorAsync(user);
    }

    /// <inheritdoc />
    public virtual async Task ResetForUserAsync(Guid userId)
    {
        // The permission is checked before the user is loaded, so a caller without it fails before
        // any lookup by id.
        await AuthorizationService.CheckAsync("RenraTia.TwoFactor.ResetOthers");
        var user = await _userManager.GetByIdAsync(userId);
        await RevokeAuthenticatorAsync(user);
    }

    /// <summary>关闭 2FA、轮转密钥并作废全部备份码，使指定账户须重新启用。</summary>
    private async Task RevokeAuthenticatorAsync(IdentityUser user)
    {
        // 2FA is switched off first. Rotating the key then makes the old app entry useless, and
        // generating zero codes leaves no valid recovery code.
        (await _userManager.SetTwoFactorEnabledAsync(user, false)).CheckErrors();
        (await _userManager.ResetAuthenticatorKeyAsync(user)).CheckErrors();
        if (await _userManager.GenerateNewTwoFactorRecoveryCodesAsync(user, 0) == null)
        {
            throw new AbpException("Recovery codes could not be cleared.");
        }
    }

    private async Task<IdentityUser> GetCurrentUserAsync()
    {
        // A request with no signed-in user fails with a friendly error instead of looking up a
        // user.
        if (!CurrentUser.Id.HasValue)
        {
            throw new UserFriendlyException(L["TwoFactor:LoginRequired"]);
        }

        return await _userManager.GetByIdAsync(CurrentUser.Id.Value);
    }

    /// <summary>去空格，便于手机按验证器应用展示的分组输入（如 123 456）。</summary>
    private static string NormalizeCode(string code)
    {
        // Only spaces are removed, so " 123 456 " becomes "123456". Other separators, such as
        // dashes, stay in the code.
        return (code ?? string.Empty).Replace(" ", string.Empty).Trim();
    }

    /// <summary>每 4 位一组（与主流验证器 App 展示一致）。</summary>
    private static string FormatKey(string key)
    {
        // The chunk count rounds up: a 10-character key gives (10+3)/4 = 3 chunks of 4, 4 and 2
        // characters, with Math.Min clipping the last Substring.
        return string.Join(
            " ",
            Enumerable.Range(0, (key.Length + 3) / 4)
                .Select(i => key.Substring(i * 4, Math.Min(4, key.Length - i * 4))));
    }
}
