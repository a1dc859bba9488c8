/*
 * A tenant's profile (host side): its kind and lifecycle, how its data is isolated and how it is
 * reached (as last recorded), its brand and flags; and the modes derived from the facts, which
 * the profile takes over when they differ.
 */
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.MultiTenancy;

public enum TenantIsolationMode
{
    Shared = 0,
    DedicatedSameServer = 1,
    DedicatedRemote = 2
}

public enum TenantDomainMode
{
    None = 0,
    PlatformSubdomain = 1,
    OwnDomain = 2
}

public enum TenantBrandScope
{
    TenantBrand = 1
}

public enum TenantKind
{
    School = 0,
    Platform = 1
}

public enum TenantLifecycleStatus
{
    Provisioning = 0,
    Active = 1,
    Unsubscribed = 2,
    Suspended = 3,
    ProvisionFailed = 4
}

/// <summary>
/// Holds the resolver's output. Matches compares only isolation and domain modes, ignoring kind,
/// lifecycle and IsSameServerAsHost.
/// </summary>
public class TenantModeResolution
{
    public TenantIsolationMode IsolationMode { get; set; }
    public TenantDomainMode DomainMode { get; set; }
    public TenantKind Kind { get; set; }
    public TenantLifecycleStatus LifecycleStatus { get; set; }
    public bool IsSameServerAsHost { get; set; }

    public bool Matches(TenantIsolationMode isolationMode, TenantDomainMode domainMode)
        => IsolationMode == isolationMode && DomainMode == domainMode;
}

public class TenantProfile : AuditedAggregateRoot<Guid>
{
    public virtual Guid TenantId { get; protected set; }
    public virtual TenantKind Kind { get; protected set; }
    public virtual TenantLifecycleStatus LifecycleStatus { get; protected set; }
    public virtual TenantIsolationMode IsolationMode { get; protected set; }
    public virtual TenantDomainMode DomainMode { get; protected set; }
    /// <summary>
    /// These timestamps are set only when ApplyModeResolution changes a mode, so they stay null
    /// until the first switch.
    /// </summary>
    public virtual DateTime? IsolationSwitchedAt { get; protected set; }
    public virtual DateTime? DomainSwitchedAt { get; protected set; }
    public virtual string? BrandName { get; protected set; }
    public virtual string? BrandDisplayName { get; protected set; }
    public virtual TenantBrandScope BrandScope { get; protected set; } = TenantBrandScope.TenantBrand;
    public virtual bool HidePlatformBrand { get; protected set; }
    public virtual bool ForceDomainOnly { get; protected set; }
    public virtual bool MaintenanceMode { get; protected set; }
    /// <summary>What created the profile.</summary>
    public virtual string? Source { get; protected set; }

    protected TenantProfile()
    {
    }

    /// <summary>
    /// Takes the resolution's kind, lifecycle and modes without stamping switch times;
    /// IsSameServerAsHost is not kept.
    /// </summary>
    public TenantProfile(Guid id, Guid tenantId, TenantModeResolution resolution, string? source) : base(id)
    {
        TenantId = tenantId;
        Source = source;
        Kind = resolution.Kind;
        LifecycleStatus = resolution.LifecycleStatus;
        IsolationMode = resolution.IsolationMode;
        DomainMode = resolution.DomainMode;
    }

    /// <summary>A blank name clears it.</summary>
    public void SetBrandName(string brandName) => BrandName = string.IsNullOrWhiteSpace(brandName) ? null : brandName.Trim();

    /// <summary>
    /// Follows the brand-name rule: blank clears the value, anything else is trimmed.
    /// </summary>
    public void SetBrandDisplayName(string brandDisplayName)
        => BrandDisplayName = string.IsNullOrWhiteSpace(brandDisplayName) ? null : brandDisplayName.Trim();

    /// <summary>
    /// All three flags are overwritten together, so callers must pass the current value of any flag
    /// they do not mean to change.
    /// </summary>
    public void SetFlags(bool hidePlatformBrand, bool forceDomainOnly, bool maintenanceMode)
    {
        HidePlatformBrand = hidePlatformBrand;
        ForceDomainOnly = forceDomainOnly;
        MaintenanceMode = maintenanceMode;
    }

    /// <summary>Takes over the derived modes, kind and lifecycle; true when anything changed.</summary>
    public bool ApplyModeResolution(TenantModeResolution resolution, DateTime now)
    {
        // A change of kind or lifecycle counts as a change but records no timestamp.
        var changed = Kind != resolution.Kind || LifecycleStatus != resolution.LifecycleStatus;
        Kind = resolution.Kind;
        LifecycleStatus = resolution.LifecycleStatus;
        // Example: stored Shared with a resolved DedicatedSameServer updates the mode, sets
        // IsolationSwitchedAt to now and returns true, while DomainSwitchedAt stays as it was.
        if (IsolationMode != resolution.IsolationMode)
        {
            IsolationMode = resolution.IsolationMode;
            IsolationSwitchedAt = now;
            changed = true;
        }
        if (DomainMode != resolution.DomainMode)
        {
            DomainMode = resolution.DomainMode;
            DomainSwitchedAt = now;
            changed = true;
        }
        return changed;
    }
}
