/*
 * DTOs and app service interfaces of two-factor sign-in and of field-level security rules.
 */
using Volo.Abp.Application.Services;

namespace RenraTia.Security;

/// <summary>
/// Result of GetStatusAsync. Policy is a bare int, like the two-factor policy of
/// ISecuritySettingsAppService.
/// </summary>
public class TwoFactorStatusDto
{
    public bool Enabled { get; set; }
    public bool HasAuthenticator { get; set; }
    public int RecoveryCodesLeft { get; set; }
    public int Policy { get; set; }
    public bool Required { get; set; }
    public bool CanResetOthers { get; set; }
}

/// <summary>
/// Result of GetSetupAsync. OtpAuthUri is an otpauth URI that an authenticator app can import, for
/// example from a QR code. Issuer, AccountName and Secret are the fields that the otpauth format
/// names, given here separately.
/// </summary>
public class TwoFactorSetupDto
{
    public string Secret { get; set; } = null!;
    public string Issuer { get; set; } = null!;
    public string AccountName { get; set; } = null!;
    public string OtpAuthUri { get; set; } = null!;
}

/// <summary>
/// Result of EnableAsync. RecoveryCodes starts as an empty list rather than null.
/// </summary>
public class TwoFactorEnabledDto
{
    public List<string> RecoveryCodes { get; set; } = [];
}

/// <summary>
/// Body of EnableAsync. Code carries no validation attribute here.
/// </summary>
public class EnableTwoFactorInput
{
    public string Code { get; set; } = null!;
}

/// <summary>
/// Body of DisableAsync. Password and Code are both nullable, and this type does not fix which one
/// the call needs.
/// </summary>
public class DisableTwoFactorInput
{
    public string? Password { get; set; }
    public string? Code { get; set; }
}

/// <summary>
/// ResetForUserAsync acts on another user by id; the other four methods take no user id.
/// </summary>
public interface ITwoFactorAppService : IApplicationService
{
    Task<TwoFactorStatusDto> GetStatusAsync();
    Task<TwoFactorSetupDto> GetSetupAsync();
    Task<TwoFactorEnabledDto> EnableAsync(EnableTwoFactorInput input);
    Task DisableAsync(DisableTwoFactorInput input);
    Task ResetForUserAsync(Guid userId);
}

/// <summary>
/// A rule names its entity, field and role as strings, not ids. AllowView and AllowEdit are
/// independent flags, and IsEnabled can switch a rule off without removing it.
/// </summary>
public class FieldSecurityRuleDto
{
    public Guid Id { get; set; }
    public string EntityName { get; set; } = null!;
    public string FieldName { get; set; } = null!;
    public string RoleName { get; set; } = null!;
    public bool AllowView { get; set; }
    public bool AllowEdit { get; set; }
    public bool IsEnabled { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// One field that rules can target, with a flag saying whether it is enforced.
/// </summary>
public class FieldSecurityFieldDto
{
    public string Entity { get; set; } = null!;
    public string Field { get; set; } = null!;
    public bool Enforced { get; set; }
}

/// <summary>
/// Result of GetAsync: the rules, the fields and the role names in three lists, each starting
/// empty.
/// </summary>
public class FieldSecurityRulesDto
{
    public List<FieldSecurityRuleDto> Rules { get; set; } = [];
    public List<FieldSecurityFieldDto> Fields { get; set; } = [];
    public List<string> Roles { get; set; } = [];
}

/// <summary>
/// Body of SaveAsync: the rules are sent as one list, and each rule carries its own Id.
/// </summary>
public class SaveFieldSecurityRulesDto
{
    public List<FieldSecurityRuleDto> Rules { get; set; } = [];
}

public interface IFieldSecurityRuleAppService : IApplicationService
{
    Task<FieldSecurityRulesDto> GetAsync();
    Task SaveAsync(SaveFieldSecurityRulesDto input);
}
