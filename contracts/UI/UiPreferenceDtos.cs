/*
 * The signed-in user's appearance choices and their app service interface.
 */
using Volo.Abp.Application.Services;

namespace RenraTia.UI;

/// <summary>
/// Five appearance settings, each held as a string; UpdateAsync takes a whole UiPreferenceDto, not
/// a single setting, and returns one back.
/// </summary>
public class UiPreferenceDto
{
    public string ThemeMode { get; set; } = null!;
    public string Accent { get; set; } = null!;
    public string Radius { get; set; } = null!;
    public string FontScale { get; set; } = null!;
    public string Density { get; set; } = null!;
}

public interface IUiPreferenceAppService : IApplicationService
{
    Task<UiPreferenceDto> GetAsync();
    Task<UiPreferenceDto> UpdateAsync(UiPreferenceDto input);
}
