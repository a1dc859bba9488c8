/*
 * The effective SMS options: the record saved from the settings page (a global setting holding
 * JSON) when there is one, otherwise the "Sms" configuration section.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.SettingManagement;

namespace RenraTia.Platform.Messaging.Sms;

public class SmsSettingsStore : ITransientDependency
{
    public const string SettingName = "RenraTia.Sms.Options";

    private readonly ISettingManager _settingManager;
    private readonly IConfiguration _configuration;

    public SmsSettingsStore(ISettingManager settingManager, IConfiguration configuration)
    {
        _settingManager = settingManager;
        _configuration = configuration;
    }

    public async Task<SmsOptions?> FindStoredAsync()
    {
        var json = await _settingManager.GetOrNullGlobalAsync(SettingName, fallback: false);
        return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<SmsOptions>(json);
    }

    public async Task<SmsOptions> GetEffectiveAsync()
        => await FindStoredAsync() ?? _configuration.GetSection("Sms").Get<SmsOptions>() ?? new SmsOptions();

    public Task SaveAsync(SmsOptions options)
        => _settingManager.SetGlobalAsync(SettingName, JsonSerializer.Serialize(options));
}
