/*
 * Reads and writes the three global settings behind automatic tenant code generation, and returns
 * a format preview from ITenantCodeGenerator. Values are kept as strings, and defaults are applied
 * when reading.
 */
using System.Threading.Tasks;
using RenraTia.MultiTenancy;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.SettingManagement;

namespace RenraTia.Platform;

/// <summary>
/// 租户编码自动生成设置。
/// 读取/写入三项全局设置。
/// </summary>
[Authorize("RenraTia.TenantCodeSettings")]
public class TenantCodeSettingsAppService : RenraTiaAppService, ITenantCodeSettingsAppService
{
    private readonly ISettingManager _settingManager;
    private readonly ITenantCodeGenerator _tenantCodeGenerator;

    public TenantCodeSettingsAppService(
        ISettingManager settingManager,
        ITenantCodeGenerator tenantCodeGenerator)
    {
        _settingManager = settingManager;
        _tenantCodeGenerator = tenantCodeGenerator;
    }

    public async Task<TenantCodeSettingsDto> GetAsync()
    {
        // AutoGenerate is on unless the stored value is exactly "false", so a missing value means
        // on. A missing prefix gives "LN" and a missing region gives "49".
        var dto = new TenantCodeSettingsDto
        {
            AutoGenerate = (await _settingManager.GetOrNullGlobalAsync("RenraTia.Tenant.Code.AutoGenerate")) != "false",
            Prefix = await _settingManager.GetOrNullGlobalAsync("RenraTia.Tenant.Code.Prefix") ?? "LN",
            RegionCode = await _settingManager.GetOrNullGlobalAsync("RenraTia.Tenant.Code.Region") ?? "49",
            Preview = await _tenantCodeGenerator.GetFormatPreviewAsync()
        };
        return dto;
    }

    public async Task SetAsync(SaveTenantCodeSettingsDto input)
    {
        // Both values are required. Check throws before anything is written.
        Volo.Abp.Check.NotNullOrWhiteSpace(input.Prefix, nameof(input.Prefix));
        Volo.Abp.Check.NotNullOrWhiteSpace(input.RegionCode, nameof(input.RegionCode));

        // The prefix is upper-cased with invariant culture, so "ln" is stored as "LN". The region
        // code is stored exactly as sent.
        input.Prefix = input.Prefix.ToUpperInvariant();

        // A bool's ToString gives "True" or "False". Lower-casing it yields "false", the exact
        // string GetAsync compares against.
        await _settingManager.SetGlobalAsync("RenraTia.Tenant.Code.AutoGenerate", input.AutoGenerate.ToString().ToLowerInvariant());
        await _settingManager.SetGlobalAsync("RenraTia.Tenant.Code.Prefix", input.Prefix);
        await _settingManager.SetGlobalAsync("RenraTia.Tenant.Code.Region", input.RegionCode);
    }
}
