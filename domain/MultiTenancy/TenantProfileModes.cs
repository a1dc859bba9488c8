/*
 * Derives a tenant's modes from the facts (its database record, active domains, name and newest
 * subscription), names them for display, and gives every new tenant its profile.
 */
using Microsoft.Extensions.Options;
using RenraTia.Platform.Saas;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.Guids;
using Volo.Abp.TenantManagement;

namespace RenraTia.MultiTenancy;

/// <summary>
/// Every fact defaults to false, zero or null; the resolver treats such empty facts as a tenant
/// with nothing of its own.
/// </summary>
public class TenantModeFacts
{
    public bool HasDatabaseRow { get; set; }
    public TenantDatabaseStatus? DatabaseStatus { get; set; }
    public string? DatabaseServer { get; set; }
    public string? HostServer { get; set; }
    public int ActiveDomainCount { get; set; }
    public int OwnDomainCount { get; set; }
    public bool IsPlatformSlug { get; set; }
    public TenantSubscriptionStatus? SubscriptionState { get; set; }
}

public static class TenantProfileModeResolver
{
    public static TenantModeResolution Resolve(TenantModeFacts facts)
    {
        // A null database server falls back to the host server and so counts as the same server;
        // two nulls also match. The comparison ignores case, so "DB1" and "db1" are equal.
        var sameServer = string.Equals(facts.DatabaseServer ?? facts.HostServer, facts.HostServer, StringComparison.OrdinalIgnoreCase);
        // A dedicated database counts only when its status is Ready, and own domains win over
        // other active domains. Lifecycle looks at database status first (Failed, Pending), then
        // at the subscription: Active stays Active, Cancelled becomes Suspended, and anything
        // else, including null, becomes Unsubscribed.
        return new TenantModeResolution
        {
            IsSameServerAsHost = sameServer,
            IsolationMode = facts.DatabaseStatus != TenantDatabaseStatus.Ready ? TenantIsolationMode.Shared
                : sameServer ? TenantIsolationMode.DedicatedSameServer : TenantIsolationMode.DedicatedRemote,
            DomainMode = facts.OwnDomainCount > 0 ? TenantDomainMode.OwnDomain
                : facts.ActiveDomainCount > 0 ? TenantDomainMode.PlatformSubdomain : TenantDomainMode.None,
            Kind = facts.IsPlatformSlug ? TenantKind.Platform : TenantKind.School,
            LifecycleStatus = facts.DatabaseStatus switch
            {
                TenantDatabaseStatus.Failed => TenantLifecycleStatus.ProvisionFailed,
                TenantDatabaseStatus.Pending => TenantLifecycleStatus.Provisioning,
                _ => facts.SubscriptionState switch
                {
                    TenantSubscriptionStatus.Active => TenantLifecycleStatus.Active,
                    TenantSubscriptionStatus.Cancelled => TenantLifecycleStatus.Suspended,
                    _ => TenantLifecycleStatus.Unsubscribed
                }
            }
        };
    }

    /// <summary>
    /// Display labels for the admin UI. Any value not listed in a switch gets that switch's default
    /// label.
    /// </summary>
    public static string KindName(TenantKind kind) => kind == TenantKind.Platform ? "平台" : "学校";

    public static string LifecycleName(TenantLifecycleStatus status) => status switch
    {
        TenantLifecycleStatus.Provisioning => "开通中",
        TenantLifecycleStatus.Active => "运营中",
        TenantLifecycleStatus.Suspended => "已停用",
        TenantLifecycleStatus.ProvisionFailed => "开通失败",
        _ => "未订阅"
    };

    public static string IsolationModeName(TenantIsolationMode mode) => mode switch
    {
        TenantIsolationMode.DedicatedSameServer => "独立库（同服务器）",
        TenantIsolationMode.DedicatedRemote => "独立库（独立服务器）",
        _ => "共享库"
    };

    public static string DomainModeName(TenantDomainMode mode) => mode switch
    {
        TenantDomainMode.PlatformSubdomain => "平台子域名",
        TenantDomainMode.OwnDomain => "自有域名",
        _ => "未绑定域名"
    };
}

/// <summary>A new tenant gets its profile, with the modes of a tenant that has nothing of its own yet.</summary>
public class TenantProfileCreator : ILocalEventHandler<EntityCreatedEventData<Tenant>>, ITransientDependency
{
    private readonly IRepository<TenantProfile, Guid> _profileRepository;
    private readonly IGuidGenerator _guidGenerator;
    private readonly TenantDomainSettings _domainSettings;

    public TenantProfileCreator(IRepository<TenantProfile, Guid> profileRepository, IGuidGenerator guidGenerator,
        IOptions<TenantDomainSettings> domainSettings)
    {
        _profileRepository = profileRepository;
        _guidGenerator = guidGenerator;
        _domainSettings = domainSettings.Value;
    }

    public async Task HandleEventAsync(EntityCreatedEventData<Tenant> eventData)
    {
        // Only the name is known at creation, so the profile starts Shared, with no domain, and
        // Unsubscribed. Kind is Platform when the name matches the platform slug, ignoring case.
        var resolution = TenantProfileModeResolver.Resolve(new TenantModeFacts { IsPlatformSlug = _domainSettings.IsPlatformSlug(eventData.Entity.Name) });
        // Inserted without autoSave, so the row is written when the unit of work running the
        // handler saves.
        await _profileRepository.InsertAsync(new TenantProfile(_guidGenerator.Create(), eventData.Entity.Id, resolution, "TenantCreated"));
    }
}
