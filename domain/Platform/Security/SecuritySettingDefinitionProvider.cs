/*
 * Settings of sign-in security (captcha, password policy, two-factor), data masking and each
 * user's appearance choices.
 */
using Volo.Abp.Settings;

namespace RenraTia.Platform;

/// <summary>
/// Declares setting names with their default values; a value stored for a setting takes the place
/// of its default. DataMaskingEnabled is kept as a constant so code that reads the setting uses the
/// same name.
/// </summary>
public class SecuritySettingDefinitionProvider : SettingDefinitionProvider
{
    /// <summary>When "true", personal data is masked for callers without RenraTia.SensitiveData.ViewPlain.</summary>
    public const string DataMaskingEnabled = "RenraTia.Security.DataMasking.Enabled";

    public override void Define(ISettingDefinitionContext context)
    {
        // All defaults are strings: booleans as "true"/"false" and numbers as text. By default
        // masking is on, periodic password change and forced change on first login are off, and
        // the change period is 90 days.
        context.Add(
            new SettingDefinition("RenraTia.Login.CaptchaMode", "1"),
            new SettingDefinition("Abp.Identity.Password.ForceUsersToPeriodicallyChangePassword", "false"),
            new SettingDefinition("Abp.Identity.Password.PasswordChangePeriodDays", "90"),
            new SettingDefinition("RenraTia.Password.ForceChangeOnFirstLogin", "false"),
            new SettingDefinition("RenraTia.Security.TwoFactor.Policy", "0"),
            new SettingDefinition("RenraTia.Security.TwoFactor.Issuer", "RenraTia"),
            new SettingDefinition(DataMaskingEnabled, "true"),
            new SettingDefinition("RenraTia.UI.ThemeMode", "auto"),
            new SettingDefinition("RenraTia.UI.Accent", "blue"),
            new SettingDefinition("RenraTia.UI.Radius", "soft"),
            new SettingDefinition("RenraTia.UI.FontScale", "md"),
            new SettingDefinition("RenraTia.UI.Density", "comfortable"));
    }
}
