/*
 * The AI settings in effect: the record saved from the settings page (a global setting holding
 * JSON) when there is one, else the "Ai" configuration section.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.SettingManagement;

namespace RenraTia.Platform.Ai;

public class AiSettingsStore : ITransientDependency
{
    public const string SettingName = "RenraTia.Ai.Options";

    private readonly ISettingManager _settingManager;
    private readonly IConfiguration _configuration;

    public AiSettingsStore(ISettingManager settingManager, IConfiguration configuration)
    {
        _settingManager = settingManager;
        _configuration = configuration;
    }

    public async Task<AiOptions?> FindStoredAsync()
    {
        var json = await _settingManager.GetOrNullGlobalAsync(SettingName, fallback: false);
        return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<AiOptions>(json);
    }

    public AiOptions GetConfigurationOptions() => _configuration.GetSection("Ai").Get<AiOptions>() ?? new AiOptions();

    public async Task<AiOptions> GetEffectiveAsync() => await FindStoredAsync() ?? GetConfigurationOptions();

    public Task SaveAsync(AiOptions options) => _settingManager.SetGlobalAsync(SettingName, JsonSerializer.Serialize(options));
}
