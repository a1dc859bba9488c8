/*
 * Tenant codes: prefix + region code + a four-digit sequence (LN490001), from the global settings
 * RenraTia.Tenant.Code.*; a new tenant gets its code as the extra property "Code".
 */
using RenraTia.Platform.Numbering;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.SettingManagement;
using Volo.Abp.TenantManagement;

namespace RenraTia.MultiTenancy;

/// <summary>
/// This makes tenant codes from the global settings.
/// </summary>
public interface ITenantCodeGenerator
{
    /// <summary>What a code looks like under the current settings.</summary>
    Task<string> GetFormatPreviewAsync();

    /// <summary>The next code, or null when automatic codes are off.</summary>
    Task<string?> NextAsync();
}

public class TenantCodeGenerator : ITenantCodeGenerator, ITransientDependency
{
    /// <summary>
    /// The sequence part is always four digits.
    /// </summary>
    private const int SequenceLength = 4;

    private readonly ISettingManager _settingManager;
    private readonly INumberingService _numberingService;
    private readonly ICurrentTenant _currentTenant;

    public TenantCodeGenerator(ISettingManager settingManager, INumberingService numberingService, ICurrentTenant currentTenant)
    {
        _settingManager = settingManager;
        _numberingService = numberingService;
        _currentTenant = currentTenant;
    }

    /// <summary>
    /// The preview uses sequence number 1 with no period. It does not take a number from the
    /// numbering service.
    /// </summary>
    public async Task<string> GetFormatPreviewAsync()
        => NumberingPeriodKey.Format(await GetPrefixAsync(), NumberingPeriod.None, string.Empty, 1, SequenceLength);

    public async Task<string?> NextAsync()
    {
        // Only the exact setting value "false" turns codes off. An unset setting, or any other
        // value, keeps them on.
        if (await _settingManager.GetOrNullGlobalAsync("RenraTia.Tenant.Code.AutoGenerate") == "false")
        {
            return null;
        }
        // The number is taken as the host, so all tenants draw from one shared "TenantCode"
        // sequence.
        using (_currentTenant.Change(null))
        {
            // The sequence uses no period, so it never restarts.
            return await _numberingService.NextAsync("TenantCode", await GetPrefixAsync(), SequenceLength, NumberingPeriod.None);
        }
    }

    /// <summary>
    /// The prefix is the Prefix setting followed by the Region setting. Each falls back to "LN" or
    /// "49" only when it is unset (null). An empty string is kept.
    /// </summary>
    private async Task<string> GetPrefixAsync()
        => (await _settingManager.GetOrNullGlobalAsync("RenraTia.Tenant.Code.Prefix") ?? "LN")
           + (await _settingManager.GetOrNullGlobalAsync("RenraTia.Tenant.Code.Region") ?? "49");
}

public class TenantCodeAssigner : ITransientDependency
{
    /// <summary>
    /// This is the name of the tenant extra property that holds the code.
    /// </summary>
    public const string CodePropertyName = "Code";

    private readonly ITenantCodeGenerator _generator;

    public TenantCodeAssigner(ITenantCodeGenerator generator)
    {
        _generator = generator;
    }

    public async Task EnsureCodeAsync(Tenant tenant)
    {
        // A tenant that already has a non-blank code keeps it, and no sequence number is used up.
        if (!string.IsNullOrWhiteSpace(tenant.GetProperty<string>(CodePropertyName)))
        {
            return;
        }
        var code = await _generator.NextAsync();
        // When automatic codes are off, NextAsync returns null and the tenant is left without a
        // code.
        if (code != null)
        {
            tenant.SetProperty(CodePropertyName, code);
        }
    }
}
