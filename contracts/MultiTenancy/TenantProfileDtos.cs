/*
 * Tenant profiles: DTOs and the app service interface (lists, overview, detail with audits and
 * links, brand edits, mode recalculation, cache invalidation).
 */
using Volo.Abp.Application.Services;

namespace RenraTia.MultiTenancy;

/// <summary>
/// Each enum is paired with a string name field. Both stored modes (IsolationMode, DomainMode) and
/// derived modes (DerivedIsolationMode, DerivedDomainMode) are carried, and ModesConsistent reports
/// whether the two pairs agree.
/// </summary>
public class TenantProfileDto
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string TenantName { get; set; } = null!;
    public TenantKind Kind { get; set; }
    public string KindName { get; set; } = null!;
    public TenantLifecycleStatus LifecycleStatus { get; set; }
    public string LifecycleName { get; set; } = null!;
    public TenantIsolationMode IsolationMode { get; set; }
    public string IsolationModeName { get; set; } = null!;
    public TenantDomainMode DomainMode { get; set; }
    public string DomainModeName { get; set; } = null!;
    public string? BrandName { get; set; }
    public string? BrandDisplayName { get; set; }
    /// <summary>
    /// Non-nullable, unlike BrandName and BrandDisplayName, so a list row always has a brand string
    /// to show even when both optional names are null.
    /// </summary>
    public string EffectiveBrandName { get; set; } = null!;
    public TenantIsolationMode DerivedIsolationMode { get; set; }
    public TenantDomainMode DerivedDomainMode { get; set; }
    public bool ModesConsistent { get; set; }
    /// <summary>
    /// HasDatabaseRow and the nullable DatabaseStatus go together, so DatabaseStatus can stay null
    /// when there is no row.
    /// </summary>
    public bool HasDatabaseRow { get; set; }
    public TenantDatabaseStatus? DatabaseStatus { get; set; }
    public string? DatabaseServer { get; set; }
    public bool IsSameServerAsHost { get; set; }
    public int ActiveDomainCount { get; set; }
    public int TotalDomainCount { get; set; }
    public DateTime? IsolationSwitchedAt { get; set; }
    public DateTime? DomainSwitchedAt { get; set; }
    public DateTime? LastModificationTime { get; set; }
    public string? Source { get; set; }
}

public class TenantProfileAuditDto
{
    public string Action { get; set; } = null!;
    public string TargetKey { get; set; } = null!;
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public string? OperatorName { get; set; }
    public string? IpAddress { get; set; }
    public long ElapsedMs { get; set; }
    public string Result { get; set; } = null!;
    public DateTime CreationTime { get; set; }
}

public class TenantProfileLinkDto
{
    public string Label { get; set; } = null!;
    public string Url { get; set; } = null!;
}

/// <summary>
/// Extends the list row with the brand and behaviour flags, the host server name, and two lists
/// that start empty: recent audits and links.
/// </summary>
public class TenantProfileDetailDto : TenantProfileDto
{
    public bool ForceDomainOnly { get; set; }
    public bool HidePlatformBrand { get; set; }
    public bool MaintenanceMode { get; set; }
    public TenantBrandScope BrandScope { get; set; }
    public string? ConfiguredBrandName { get; set; }
    public string HostServer { get; set; } = null!;
    public List<TenantProfileAuditDto> RecentAudits { get; set; } = new();
    public List<TenantProfileLinkDto> Links { get; set; } = new();
}

/// <summary>
/// Counts over all tenants. The isolation buckets (shared, dedicated same server, dedicated remote)
/// and the domain buckets (none, platform subdomain, own domain) are separate fields that a caller
/// can compare with TotalTenants and ProfiledTenants.
/// </summary>
public class TenantProfileOverviewDto
{
    public int TotalTenants { get; set; }
    public int ProfiledTenants { get; set; }
    public int ConsistentTenants { get; set; }
    public int SharedCount { get; set; }
    public int DedicatedSameServerCount { get; set; }
    public int DedicatedRemoteCount { get; set; }
    public int DomainNoneCount { get; set; }
    public int PlatformSubdomainCount { get; set; }
    public int OwnDomainCount { get; set; }
}

public class UpdateTenantProfileInput
{
    /// <summary>Null leaves the name as it is; blank clears it.</summary>
    public string? BrandName { get; set; }
    public string? BrandDisplayName { get; set; }
    /// <summary>
    /// The three bool flags below have no null state, unlike BrandName, so every update sends a
    /// definite value for each of them.
    /// </summary>
    public bool HidePlatformBrand { get; set; }
    public bool ForceDomainOnly { get; set; }
    public bool MaintenanceMode { get; set; }
}

public class TenantProfileUpdateResultDto
{
    public Guid TenantId { get; set; }
    public string? BrandNameBefore { get; set; }
    public string? BrandDisplayNameBefore { get; set; }
    public string? BrandNameAfter { get; set; }
    public string? BrandDisplayNameAfter { get; set; }
    /// <summary>
    /// Counts of cache keys removed. RedisScanned says whether a scan took place, so a zero count
    /// can be told apart from no scan at all.
    /// </summary>
    public int BrandKeysRemoved { get; set; }
    public int OpenIddictKeysRemoved { get; set; }
    public bool RedisScanned { get; set; }
    public string? Error { get; set; }
    public bool BrandCacheWritten { get; set; }
    public bool AuditWritten { get; set; }
    /// <summary>
    /// Computed, not stored: it is true only while Error is null. An empty-string Error therefore
    /// counts as a failure.
    /// </summary>
    public bool Success => Error == null;
}

/// <summary>
/// Result of InvalidateCacheAsync. It adds ProfileKeysRemoved and a required Summary text to the
/// counters of the update result.
/// </summary>
public class TenantProfileCacheResultDto
{
    public Guid TenantId { get; set; }
    public int BrandKeysRemoved { get; set; }
    public int ProfileKeysRemoved { get; set; }
    public int OpenIddictKeysRemoved { get; set; }
    public bool RedisScanned { get; set; }
    public string? Error { get; set; }
    public string Summary { get; set; } = null!;
}

public interface ITenantProfileAppService : IApplicationService
{
    Task<List<TenantProfileDto>> GetListAsync();
    Task<TenantProfileOverviewDto> GetOverviewAsync();
    Task<TenantProfileDetailDto> GetAsync(Guid id);
    /// <summary>
    /// UpdateAsync and RecalculateModesAsync return the same result type, so both report brand
    /// values before and after, cache removals and an error in one shape.
    /// </summary>
    Task<TenantProfileUpdateResultDto> UpdateAsync(Guid tenantId, UpdateTenantProfileInput input);
    Task<TenantProfileUpdateResultDto> RecalculateModesAsync(Guid tenantId);
    /// <summary>
    /// includeOpenIddict defaults to true, so a call that leaves it out asks for OpenIddict keys
    /// too.
    /// </summary>
    Task<TenantProfileCacheResultDto> InvalidateCacheAsync(Guid tenantId, bool includeOpenIddict = true);
}
