/*
 * Tenant code settings: DTOs and the app service interface.
 */
using Volo.Abp.Application.Services;

namespace RenraTia.Platform;

public class TenantCodeSettingsDto
{
    public bool AutoGenerate { get; set; }
    public string Prefix { get; set; } = null!;
    public string RegionCode { get; set; } = null!;
    /// <summary>A code in the current format, e.g. LN490001.</summary>
    public string Preview { get; set; } = null!;
}

public class SaveTenantCodeSettingsDto
{
    public bool AutoGenerate { get; set; }
    public string Prefix { get; set; } = null!;
    public string RegionCode { get; set; } = null!;
}

public interface ITenantCodeSettingsAppService : IApplicationService
{
    Task<TenantCodeSettingsDto> GetAsync();
    Task SetAsync(SaveTenantCodeSettingsDto input);
}
