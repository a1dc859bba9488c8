/*
 * Redis keys of a tenant's cached brand, display brand and profile, the scan pattern of cached
 * OpenIddict applications, and how the brand shown for a tenant is chosen.
 */
namespace RenraTia.Branding;

public static class TenantBrandCacheKey
{
    public static string PhysicalBrandKey(string instanceName, Guid tenantId) => $"{instanceName}TenantBrand:{tenantId:N}";

    public static string PhysicalBrandDisplayKey(string instanceName, Guid tenantId) => $"{instanceName}TenantBrandDisplay:{tenantId:N}";

    public static string PhysicalProfileKey(string instanceName, Guid tenantId) => $"{instanceName}TenantProfile:{tenantId:N}";

    public static string OpenIddictScanPattern(string instanceName) => $"{instanceName}*OpenIddict*Application*";

    /// <summary>The display name when set, else the brand name, else null (both trimmed).</summary>
    public static string? PickDisplay(string? displayName, string? brandName)
        => !string.IsNullOrWhiteSpace(displayName) ? displayName.Trim()
            : !string.IsNullOrWhiteSpace(brandName) ? brandName.Trim()
            : null;

    /// <summary>The preferred brand, else the configured brand of the tenant's name, else the default, else the tenant's name.</summary>
    public static string Resolve(string? preferredBrand, string tenantName, string? defaultBrand, IReadOnlyDictionary<string, string>? brandMap)
    {
        if (!string.IsNullOrWhiteSpace(preferredBrand))
        {
            return preferredBrand.Trim();
        }
        var configured = brandMap?.FirstOrDefault(x => string.Equals(x.Key, tenantName, StringComparison.OrdinalIgnoreCase)).Value;
        return !string.IsNullOrWhiteSpace(configured) ? configured.Trim()
            : !string.IsNullOrWhiteSpace(defaultBrand) ? defaultBrand.Trim()
            : tenantName;
    }
}
