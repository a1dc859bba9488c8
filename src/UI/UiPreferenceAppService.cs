/*
 * Stores and returns the signed-in user's appearance choices as five per-user settings under the
 * RenraTia.UI keys. GetAsync reads the value that applies to the current user. UpdateAsync writes
 * values for one explicit user id. Both methods pass each value through
 * UiAppearanceConsts.Normalize with that field's allowed set and the same fallback, so reads and
 * writes handle every field the same way.
 */
using System.Threading.Tasks;
using RenraTia;
using RenraTia.Shared;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Users;
using Volo.Abp.Settings;
using Volo.Abp.SettingManagement;

namespace RenraTia.UI;

/// <summary>
/// Per-user appearance preference store.
/// </summary>
[Authorize]
public class UiPreferenceAppService : RenraTiaAppService, IUiPreferenceAppService
{
    /// <summary>
    /// Used only for writes; reads go through the inherited SettingProvider.
    /// </summary>
    private readonly ISettingManager _settingManager;

    public UiPreferenceAppService(ISettingManager settingManager)
    {
        _settingManager = settingManager;
    }

    /// <summary>
    /// SettingProvider returns the effective value for the current user, or null when none is set;
    /// Normalize then gets that value with the field's allowed set and a fallback such as "auto"
    /// for the theme.
    /// </summary>
    public virtual async Task<UiPreferenceDto> GetAsync()
    {
        return new UiPreferenceDto
        {
            ThemeMode = UiAppearanceConsts.Normalize(
                await SettingProvider.GetOrNullAsync("RenraTia.UI.ThemeMode"),
                UiAppearanceConsts.ThemeMode.All, "auto"),
            Accent = UiAppearanceConsts.Normalize(
                await SettingProvider.GetOrNullAsync("RenraTia.UI.Accent"),
                UiAppearanceConsts.Accent.All, "blue"),
            Radius = UiAppearanceConsts.Normalize(
                await SettingProvider.GetOrNullAsync("RenraTia.UI.Radius"),
                UiAppearanceConsts.Radius.All, "soft"),
            FontScale = UiAppearanceConsts.Normalize(
                await SettingProvider.GetOrNullAsync("RenraTia.UI.FontScale"),
                UiAppearanceConsts.FontScale.All, "md"),
            Density = UiAppearanceConsts.Normalize(
                await SettingProvider.GetOrNullAsync("RenraTia.UI.Density"),
                UiAppearanceConsts.Density.All, "comfortable")
        };
    }

    /// <summary>
    /// All five inputs are normalized before anything is written, so the stored values and the
    /// returned object always match.
    /// </summary>
    public virtual async Task<UiPreferenceDto> UpdateAsync(UiPreferenceDto input)
    {
        // GetId needs an authenticated user id; the class-level [Authorize] keeps anonymous
        // callers from reaching this point.
        var userId = CurrentUser.GetId();
        var mode = UiAppearanceConsts.Normalize(input.ThemeMode, UiAppearanceConsts.ThemeMode.All, "auto");
        var accent = UiAppearanceConsts.Normalize(input.Accent, UiAppearanceConsts.Accent.All, "blue");
        var radius = UiAppearanceConsts.Normalize(input.Radius, UiAppearanceConsts.Radius.All, "soft");
        var font = UiAppearanceConsts.Normalize(input.FontScale, UiAppearanceConsts.FontScale.All, "md");
        var density = UiAppearanceConsts.Normalize(input.Density, UiAppearanceConsts.Density.All, "comfortable");

        // These keys must stay identical to the ones GetAsync reads, or saved choices will not be
        // found again.
        await _settingManager.SetForUserAsync(userId, "RenraTia.UI.ThemeMode", mode);
        await _settingManager.SetForUserAsync(userId, "RenraTia.UI.Accent", accent);
        await _settingManager.SetForUserAsync(userId, "RenraTia.UI.Radius", radius);
        await _settingManager.SetForUserAsync(userId, "RenraTia.UI.FontScale", font);
        await _settingManager.SetForUserAsync(userId, "RenraTia.UI.Density", density);

        // Returns the normalized values rather than the input, so the caller sees exactly what was
        // stored.
        return new UiPreferenceDto
        {
            ThemeMode = mode,
            Accent = accent,
            Radius = radius,
            FontScale = font,
            Density = density
        };
    }
}
