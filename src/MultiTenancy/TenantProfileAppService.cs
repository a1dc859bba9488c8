/*
 * Serves the admin screens for school tenant profiles. Every read and write switches to the host
 * context, loads a Snapshot of all tenants with their profile, newest database row, domains and
 * newest subscription, and builds DTOs from it. Stored profile modes are shown next to modes that
 * TenantProfileModeResolver derives from database, domain and subscription facts, so consistency
 * can be judged per tenant. Writes save the profile first, then clear caches through
 * TenantProfileCacheInvalidator, rewrite the brand cache entry and finally record an audit row
 * with elapsed time and caller IP.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Platform.Saas;
using RenraTia.Branding;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;
using Volo.Abp.Timing;

namespace RenraTia.MultiTenancy;

/// <summary>
/// 提供画像读取、品牌展示字段编辑与模式一致性校正。
/// BrandScope 持久化为 1（目前只有 TenantBrand 一种范围）；缓存剔除委派给
/// <see cref="TenantProfileCacheInvalidator"/> 共用实现。
/// </summary>
[Authorize("RenraTia.TenantProfiles.View")]
public class TenantProfileAppService :
    RenraTiaAppService,
    ITenantProfileAppService
{
    /// <summary>
    /// Profile, database, domain and subscription repositories are all read in full by
    /// LoadSnapshotAsync and then narrowed to the tenant ids in memory; only the profile repository
    /// is written to.
    /// </summary>
    private readonly IRepository<TenantProfile, Guid> _profileRepository;
    private readonly IRepository<TenantDatabase, Guid> _databaseRepository;
    private readonly IRepository<TenantDomain, Guid> _domainRepository;
    private readonly IRepository<Platform.Saas.TenantSubscription, Guid> _subscriptionRepository;
    /// <summary>
    /// Read only by GetAsync for the recent audit trail; new audit rows go through _auditLogger
    /// instead.
    /// </summary>
    private readonly IRepository<TenantOperationAuditLog, Guid> _auditRepository;
    private readonly ITenantRepository _tenantRepository;
    private readonly ICurrentTenant _currentTenant;
    /// <summary>
    /// Used only while loading subscriptions, so that tenant-owned subscription rows stay visible
    /// while the current tenant is the host.
    /// </summary>
    private readonly IDataFilter<IMultiTenant> _multiTenantFilter;
    /// <summary>
    /// Supplies the switch timestamp handed to ApplyModeResolution when modes are recalculated.
    /// </summary>
    private readonly IClock _clock;
    /// <summary>
    /// Read for the platform slug, the Default connection string used to find the host server, and
    /// the Branding:Tenants name map.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Shared with other callers; every write path here calls InvalidateAsync and then, except
    /// InvalidateCacheAsync, SetBrandAsync.
    /// </summary>
    private readonly TenantProfileCacheInvalidator _cacheInvalidator;
    private readonly TenantOperationAuditLogger _auditLogger;

    public TenantProfileAppService(
        IRepository<TenantProfile, Guid> profileRepository,
        IRepository<TenantDatabase, Guid> databaseRepository,
        IRepository<TenantDomain, Guid> domainRepository,
        IRepository<Platform.Saas.TenantSubscription, Guid> subscriptionRepository,
        IRepository<TenantOperationAuditLog, Guid> auditRepository,
        ITenantRepository tenantRepository,
        ICurrentTenant currentTenant,
        IDataFilter<IMultiTenant> multiTenantFilter,
        IClock clock,
        IConfiguration configuration,
        IHttpContextAccessor httpContextAccessor,
        TenantProfileCacheInvalidator cacheInvalidator,
        TenantOperationAuditLogger auditLogger)
    {
        _profileRepository = profileRepository;
        _databaseRepository = databaseRepository;
        _domainRepository = domainRepository;
        _subscriptionRepository = subscriptionRepository;
        _auditRepository = auditRepository;
        _tenantRepository = tenantRepository;
        _currentTenant = currentTenant;
        _multiTenantFilter = multiTenantFilter;
        _clock = clock;
        _configuration = configuration;
        _httpContextAccessor = httpContextAccessor;
        _cacheInvalidator = cacheInvalidator;
        _auditLogger = auditLogger;
    }

    /// <summary>
    /// Returns one DTO per tenant, ordered by tenant name, including tenants with no profile row,
    /// whose values then come from the derived resolution.
    /// </summary>
    public virtual async Task<List<TenantProfileDto>> GetListAsync()
    {
        // Switching to the host (null tenant) is what lets the tenant repository return every
        // tenant; the using block restores the previous tenant on exit, including when an
        // exception is thrown.
        using (_currentTenant.Change(null))
        {
            var snapshot = await LoadSnapshotAsync();
            // The brand map is read once per call and passed to every BuildDto, so all rows in one
            // list see the same configuration.
            var brandMap = GetBrandMap();

            return snapshot.Tenants
                .OrderBy(x => x.Name)
                .Select(tenant => BuildDto(tenant, snapshot, brandMap))
                .ToList();
        }
    }

    /// <summary>
    /// Builds its counts from GetListAsync, so it uses the same host context and a single snapshot,
    /// and each bucket counts the shown mode, which is the stored mode when a profile exists and
    /// the derived mode otherwise.
    /// </summary>
    public virtual async Task<TenantProfileOverviewDto> GetOverviewAsync()
    {
        var tenants = await GetListAsync();
        return new TenantProfileOverviewDto
        {
            TotalTenants = tenants.Count,
            ProfiledTenants = tenants.Count(x => x.Id != Guid.Empty),
            ConsistentTenants = tenants.Count(x => x.ModesConsistent),
            SharedCount = tenants.Count(x => x.IsolationMode == TenantIsolationMode.Shared),
            DedicatedSameServerCount = tenants.Count(x => x.IsolationMode == TenantIsolationMode.DedicatedSameServer),
            DedicatedRemoteCount = tenants.Count(x => x.IsolationMode == TenantIsolationMode.DedicatedRemote),
            DomainNoneCount = tenants.Count(x => x.DomainMode == TenantDomainMode.None),
            PlatformSubdomainCount = tenants.Count(x => x.DomainMode == TenantDomainMode.PlatformSubdomain),
            OwnDomainCount = tenants.Count(x => x.DomainMode == TenantDomainMode.OwnDomain)
        };
    }

    /// <summary>
    /// Throws business error RenraTia:060001 with the tenant id when the id is not among the
    /// loaded tenants, before any audit query runs.
    /// </summary>
    public virtual async Task<TenantProfileDetailDto> GetAsync(Guid id)
    {
        using (_currentTenant.Change(null))
        {
            var snapshot = await LoadSnapshotAsync();
            var tenant = snapshot.Tenants.FirstOrDefault(x => x.Id == id);
            if (tenant == null)
            {
                throw new BusinessException("RenraTia:060001")
                    .WithData("tenantId", id);
            }

            var dto = BuildDetailDto(tenant, snapshot, GetBrandMap());

            // All audit rows of the tenant are loaded and then sorted and cut in memory, so only
            // the 12 newest by CreationTime are returned, newest first.
            var audits = await _auditRepository.GetListAsync(x => x.TenantId == id);
            dto.RecentAudits = audits
                .OrderByDescending(x => x.CreationTime)
                .Take(12)
                .Select(x => new TenantProfileAuditDto
                {
                    Action = x.Action,
                    TargetKey = x.TargetKey,
                    OldValue = x.OldValue,
                    NewValue = x.NewValue,
                    OperatorName = x.OperatorName,
                    IpAddress = x.IpAddress,
                    ElapsedMs = x.ElapsedMs,
                    Result = x.Result,
                    CreationTime = x.CreationTime
                })
                .ToList();

            // The links are a fixed list and do not depend on the tenant.
            dto.Links = BuildLinks();
            return dto;
        }
    }

    /// <summary>
    /// Needs the Manage permission on top of the class-wide View permission.
    /// </summary>
    [Authorize("RenraTia.TenantProfiles.Manage")]
    public virtual async Task<TenantProfileUpdateResultDto> UpdateAsync(Guid tenantId, UpdateTenantProfileInput input)
    {
        // Throws at once on a null input, before any timing, lookup or audit takes place.
        Check.NotNull(input, nameof(input));

        var stopwatch = Stopwatch.StartNew();
        // The result is filled step by step, and its Error is set from the cache step before the
        // audit row is written, since the audit reads result.Success.
        var result = new TenantProfileUpdateResultDto { TenantId = tenantId };

        using (_currentTenant.Change(null))
        {
            // Throws RenraTia:060001 when the tenant has no profile row, so brand editing needs
            // an existing profile, unlike the read paths.
            var profile = await FindProfileAsync(tenantId);
            // Captured before the setters run, so the audit entry and the result can show the
            // values as they were.
            var brandBefore = profile.BrandName;
            var displayBefore = profile.BrandDisplayName;
            result.BrandNameBefore = brandBefore;
            result.BrandDisplayNameBefore = displayBefore;

            // A null brand field means leave it unchanged; any non-null value, including an empty
            // string, is passed to the setter.
            if (input.BrandName != null)
            {
                profile.SetBrandName(input.BrandName);
            }

            if (input.BrandDisplayName != null)
            {
                profile.SetBrandDisplayName(input.BrandDisplayName);
            }

            // The three flags are passed on every call, unlike the brand fields, so the caller
            // must always send the values it wants to keep.
            profile.SetFlags(
                input.HidePlatformBrand,
                input.ForceDomainOnly,
                input.MaintenanceMode);

            // autoSave forces the change to the database before caches are cleared, so a reload
            // after invalidation reads the new values.
            await _profileRepository.UpdateAsync(profile, autoSave: true);

            result.BrandNameAfter = profile.BrandName;
            result.BrandDisplayNameAfter = profile.BrandDisplayName;

            // 先通过 Shared 实现剔除失效键，再按用户输入写入新键，
            // 避免写回后又被 Shared 的剔除流程误杀一轮。
            var invalidation = await _cacheInvalidator.InvalidateAsync(tenantId, includeOpenIddict: false);
            result.BrandKeysRemoved = invalidation.BrandKeysRemoved;
            result.OpenIddictKeysRemoved = invalidation.OpenIddictKeysRemoved;
            result.RedisScanned = invalidation.RedisScanned;
            if (!invalidation.Success)
            {
                result.Error = invalidation.Error;
            }
            // The new brand entry is written from the saved profile values, after invalidation.
            result.BrandCacheWritten = await _cacheInvalidator.SetBrandAsync(
                tenantId,
                profile.BrandName,
                profile.BrandDisplayName);

            // Stopped before the audit write, so ElapsedMilliseconds covers the save and cache
            // work but not the audit write itself.
            stopwatch.Stop();
            result.AuditWritten = await _auditLogger.WriteAsync(
                tenantId,
                action: "UpdateBrand",
                targetKey: nameof(TenantProfile.BrandName) + "/" + nameof(TenantProfile.BrandDisplayName),
                oldValue: FormatBrandAuditValue(brandBefore, displayBefore),
                newValue: FormatBrandAuditValue(profile.BrandName, profile.BrandDisplayName),
                ipAddress: GetClientIp(),
                elapsedMs: stopwatch.ElapsedMilliseconds,
                result: result.Success ? "Success" : "Failed",
                error: result.Error);
        }

        return result;
    }

    /// <summary>
    /// Needs the Provision permission; rereads the facts, rederives the modes and stores them on
    /// the profile when they differ.
    /// </summary>
    [Authorize("RenraTia.TenantProfiles.Provision")]
    public virtual async Task<TenantProfileUpdateResultDto> RecalculateModesAsync(Guid tenantId)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new TenantProfileUpdateResultDto { TenantId = tenantId };

        using (_currentTenant.Change(null))
        {
            // The tenant must exist in the snapshot (error RenraTia:060001), and then a profile
            // row must exist too, which FindProfileAsync enforces with the same error code.
            var snapshot = await LoadSnapshotAsync();
            var tenant = snapshot.Tenants.FirstOrDefault(x => x.Id == tenantId);
            if (tenant == null)
            {
                throw new BusinessException("RenraTia:060001")
                    .WithData("tenantId", tenantId);
            }

            var profile = await FindProfileAsync(tenantId);
            var resolution = ResolveFor(tenant, snapshot);

            var oldIsolation = profile.IsolationMode;
            var oldDomain = profile.DomainMode;
            // ApplyModeResolution reports whether anything changed, and the profile is saved only
            // in that case; the cache and audit steps below run either way.
            if (profile.ApplyModeResolution(resolution, _clock.Now))
            {
                await _profileRepository.UpdateAsync(profile, autoSave: true);
            }

            // The old and new mode pairs are carried in the brand-name fields of the result as
            // "Isolation/Domain" text and reused as the audit old and new values.
            result.BrandNameBefore = $"{oldIsolation}/{oldDomain}";
            result.BrandNameAfter = $"{profile.IsolationMode}/{profile.DomainMode}";

            // Unlike UpdateAsync, this clears OpenIddict keys too, because a change of isolation
            // or domain mode reaches past branding.
            var invalidation = await _cacheInvalidator.InvalidateAsync(tenantId, includeOpenIddict: true);
            result.BrandKeysRemoved = invalidation.BrandKeysRemoved;
            result.OpenIddictKeysRemoved = invalidation.OpenIddictKeysRemoved;
            result.RedisScanned = invalidation.RedisScanned;
            result.BrandCacheWritten = await _cacheInvalidator.SetBrandAsync(
                tenantId,
                profile.BrandName,
                profile.BrandDisplayName);
            if (!invalidation.Success)
            {
                result.Error = invalidation.Error;
            }

            stopwatch.Stop();
            result.AuditWritten = await _auditLogger.WriteAsync(
                tenantId,
                action: "SwitchIsolation",
                targetKey: nameof(TenantProfile.IsolationMode) + "/" + nameof(TenantProfile.DomainMode),
                oldValue: result.BrandNameBefore,
                newValue: result.BrandNameAfter,
                ipAddress: GetClientIp(),
                elapsedMs: stopwatch.ElapsedMilliseconds,
                result: result.Success ? "Success" : "Failed",
                error: result.Error);
        }

        return result;
    }

    /// <summary>
    /// includeOpenIddict defaults to true, and the audit target becomes "AllCaches" or
    /// "TenantCaches" to match it.
    /// </summary>
    [Authorize("RenraTia.TenantProfiles.Manage")]
    public virtual async Task<TenantProfileCacheResultDto> InvalidateCacheAsync(Guid tenantId, bool includeOpenIddict = true)
    {
        var stopwatch = Stopwatch.StartNew();

        using (_currentTenant.Change(null))
        {
            var snapshot = await LoadSnapshotAsync();
            // A full snapshot is loaded only to confirm that the tenant exists; an unknown id
            // throws RenraTia:060001 before any cache is touched.
            if (snapshot.Tenants.All(x => x.Id != tenantId))
            {
                throw new BusinessException("RenraTia:060001")
                    .WithData("tenantId", tenantId);
            }

            var result = await _cacheInvalidator.InvalidateAsync(tenantId, includeOpenIddict);
            stopwatch.Stop();

            var dto = new TenantProfileCacheResultDto
            {
                TenantId = tenantId,
                BrandKeysRemoved = result.BrandKeysRemoved,
                ProfileKeysRemoved = result.ProfileKeysRemoved,
                OpenIddictKeysRemoved = result.OpenIddictKeysRemoved,
                RedisScanned = result.RedisScanned,
                Error = result.Error,
                Summary = result.Summary
            };

            // The audit write's return value is not used, so the returned DTO does not say whether
            // the audit row was stored.
            await _auditLogger.WriteAsync(
                tenantId,
                action: "InvalidateCache",
                targetKey: includeOpenIddict ? "AllCaches" : "TenantCaches",
                oldValue: null,
                newValue: result.Summary,
                ipAddress: GetClientIp(),
                elapsedMs: stopwatch.ElapsedMilliseconds,
                result: result.Success ? "Success" : "Failed",
                error: result.Error);

            return dto;
        }
    }

    /// <summary>
    /// Builds the per-call view that every public method works from. Rows whose tenant id is not in
    /// the tenant list are dropped, and each per-tenant dictionary is keyed by tenant id.
    /// </summary>
    private async Task<Snapshot> LoadSnapshotAsync()
    {
        var tenants = await _tenantRepository.GetListAsync();
        var tenantIds = tenants
            .Select(x => x.Id)
            .ToHashSet();

        // When a tenant has several profile rows, the first in repository order is kept.
        var profiles = (await _profileRepository.GetListAsync())
            .Where(x => tenantIds.Contains(x.TenantId))
            .GroupBy(x => x.TenantId)
            .ToDictionary(g => g.Key, g => g.First());

        // Keeps the newest row by CreationTime: with rows created at t1 and a later t2, the t2 row
        // wins.
        var databases = (await _databaseRepository.GetListAsync())
            .Where(x => tenantIds.Contains(x.TenantId))
            .GroupBy(x => x.TenantId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.CreationTime).First());

        // All domain rows are kept, active or not; the active filter is applied later by the
        // callers.
        var domains = (await _domainRepository.GetListAsync())
            .Where(x => tenantIds.Contains(x.TenantId))
            .GroupBy(x => x.TenantId)
            .ToDictionary(g => g.Key, g => g.ToList());

        Dictionary<Guid, Platform.Saas.TenantSubscription> subscriptions;
        using (_multiTenantFilter.Disable())
        {
            // Subscriptions without a TenantId are skipped, and the newest by CreationTime is kept
            // per tenant.
            subscriptions = (await _subscriptionRepository.GetListAsync())
                .Where(x => x.TenantId.HasValue && tenantIds.Contains(x.TenantId.Value))
                .GroupBy(x => x.TenantId!.Value)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.CreationTime).First());
        }

        return new Snapshot
        {
            Tenants = tenants,
            Profiles = profiles,
            Databases = databases,
            Domains = domains,
            Subscriptions = subscriptions,
            HostServer = ResolveHostServer()
        };
    }

    /// <summary>
    /// Turns one tenant's snapshot rows into TenantModeFacts and lets TenantProfileModeResolver
    /// pick the derived modes; missing rows become null or zero facts rather than errors.
    /// </summary>
    private TenantModeResolution ResolveFor(Tenant tenant, Snapshot snapshot)
    {
        snapshot.Databases.TryGetValue(tenant.Id, out var database);
        snapshot.Domains.TryGetValue(tenant.Id, out var domains);
        snapshot.Subscriptions.TryGetValue(tenant.Id, out var subscription);

        // Only active domains count toward both totals, so a tenant whose domains are all inactive
        // reports zero.
        var activeDomains = (domains ?? new List<TenantDomain>()).Where(x => x.IsActive).ToList();

        var facts = new TenantModeFacts
        {
            HasDatabaseRow = database != null,
            DatabaseStatus = database?.Status,
            DatabaseServer = database?.Server,
            HostServer = snapshot.HostServer,
            ActiveDomainCount = activeDomains.Count,
            OwnDomainCount = activeDomains.Count(x => x.Entry == TenantEntryType.OwnDomain),
            IsPlatformSlug = IsPlatformSlug(tenant.Name),
            SubscriptionState = subscription?.Status
        };

        return TenantProfileModeResolver.Resolve(facts);
    }

    /// <summary>
    /// Builds the shared list row: the stored profile value wins where one exists, and the derived
    /// resolution fills every gap.
    /// </summary>
    private TenantProfileDto BuildDto(
        Tenant tenant,
        Snapshot snapshot,
        IReadOnlyDictionary<string, string> brandMap)
    {
        snapshot.Profiles.TryGetValue(tenant.Id, out var profile);
        snapshot.Databases.TryGetValue(tenant.Id, out var database);
        snapshot.Domains.TryGetValue(tenant.Id, out var domains);

        var resolution = ResolveFor(tenant, snapshot);
        var configuredBrand = ResolveConfiguredBrand(tenant.Name, brandMap);

        // 档案优于推导；没有档案就退回推导值。
        var isolation = profile?.IsolationMode ?? resolution.IsolationMode;
        var domain = profile?.DomainMode ?? resolution.DomainMode;

        return new TenantProfileDto
        {
            Id = profile?.Id ?? Guid.Empty,
            TenantId = tenant.Id,
            TenantName = tenant.Name,
            Kind = profile?.Kind ?? resolution.Kind,
            KindName = TenantProfileModeResolver.KindName(profile?.Kind ?? resolution.Kind),
            LifecycleStatus = profile?.LifecycleStatus ?? resolution.LifecycleStatus,
            LifecycleName = TenantProfileModeResolver.LifecycleName(profile?.LifecycleStatus ?? resolution.LifecycleStatus),
            IsolationMode = isolation,
            IsolationModeName = TenantProfileModeResolver.IsolationModeName(isolation),
            DomainMode = domain,
            DomainModeName = TenantProfileModeResolver.DomainModeName(domain),
            BrandName = profile?.BrandName,
            BrandDisplayName = profile?.BrandDisplayName,
            EffectiveBrandName = TenantBrandCacheKey.Resolve(
                TenantBrandCacheKey.PickDisplay(profile?.BrandDisplayName, profile?.BrandName) ?? configuredBrand,
                tenant.Name,
                null,
                brandMap),
            DerivedIsolationMode = resolution.IsolationMode,
            DerivedDomainMode = resolution.DomainMode,
            ModesConsistent = resolution.Matches(isolation, domain),
            HasDatabaseRow = database != null,
            DatabaseStatus = database?.Status,
            DatabaseServer = database?.Server,
            IsSameServerAsHost = resolution.IsSameServerAsHost,
            ActiveDomainCount = domains?.Count(x => x.IsActive) ?? 0,
            TotalDomainCount = domains?.Count ?? 0,
            IsolationSwitchedAt = profile?.IsolationSwitchedAt,
            DomainSwitchedAt = profile?.DomainSwitchedAt,
            LastModificationTime = profile?.LastModificationTime,
            Source = profile?.Source
        };
    }

    /// <summary>
    /// Copies every list field from BuildDto and adds the flags, brand scope, configured brand and
    /// host server; a field added to TenantProfileDto must be copied here by hand.
    /// </summary>
    private TenantProfileDetailDto BuildDetailDto(
        Tenant tenant,
        Snapshot snapshot,
        IReadOnlyDictionary<string, string> brandMap)
    {
        var dto = BuildDto(tenant, snapshot, brandMap);
        snapshot.Profiles.TryGetValue(tenant.Id, out var profile);

        return new TenantProfileDetailDto
        {
            Id = dto.Id,
            TenantId = dto.TenantId,
            TenantName = dto.TenantName,
            Kind = dto.Kind,
            KindName = dto.KindName,
            LifecycleStatus = dto.LifecycleStatus,
            LifecycleName = dto.LifecycleName,
            IsolationMode = dto.IsolationMode,
            IsolationModeName = dto.IsolationModeName,
            DomainMode = dto.DomainMode,
            DomainModeName = dto.DomainModeName,
            BrandName = dto.BrandName,
            BrandDisplayName = dto.BrandDisplayName,
            EffectiveBrandName = dto.EffectiveBrandName,
            DerivedIsolationMode = dto.DerivedIsolationMode,
            DerivedDomainMode = dto.DerivedDomainMode,
            ModesConsistent = dto.ModesConsistent,
            HasDatabaseRow = dto.HasDatabaseRow,
            DatabaseStatus = dto.DatabaseStatus,
            DatabaseServer = dto.DatabaseServer,
            IsSameServerAsHost = dto.IsSameServerAsHost,
            ActiveDomainCount = dto.ActiveDomainCount,
            TotalDomainCount = dto.TotalDomainCount,
            IsolationSwitchedAt = dto.IsolationSwitchedAt,
            DomainSwitchedAt = dto.DomainSwitchedAt,
            LastModificationTime = dto.LastModificationTime,
            Source = dto.Source,
            ForceDomainOnly = profile?.ForceDomainOnly ?? false,
            HidePlatformBrand = profile?.HidePlatformBrand ?? false,
            MaintenanceMode = profile?.MaintenanceMode ?? false,
            BrandScope = profile?.BrandScope ?? TenantBrandScope.TenantBrand,
            ConfiguredBrandName = ResolveConfiguredBrand(tenant.Name, brandMap),
            HostServer = snapshot.HostServer ?? "(未解析)"
        };
    }

    /// <summary>
    /// Gives a fixed audit text in which null becomes "-": ("Acme", null) gives "EN=Acme / ZH=-".
    /// </summary>
    private static string FormatBrandAuditValue(string brandName, string displayName)
    {
        return "EN=" + (brandName ?? "-") + " / ZH=" + (displayName ?? "-");
    }

    /// <summary>
    /// 跨模块联动入口。
    /// </summary>
    private static List<TenantProfileLinkDto> BuildLinks()
    {
        return new List<TenantProfileLinkDto>
        {
            new() { Label = "域名绑定", Url = "/TenantDomains" },
            new() { Label = "独立数据库", Url = "/TenantDatabases" },
            new() { Label = "题库内容下发", Url = "/ContentPublish" },
            new() { Label = "套餐版本", Url = "/Editions" },
            new() { Label = "订阅与配额", Url = "/Subscriptions" },
            new() { Label = "机构编码规则", Url = "/TenantCodeSettings" },
            new() { Label = "租户管理", Url = "/TenantManagement/Tenants" }
        };
    }

    /// <summary>
    /// Loads straight from the repository rather than from a snapshot, so the returned entity is
    /// tracked and can be saved.
    /// </summary>
    private async Task<TenantProfile> FindProfileAsync(Guid tenantId)
    {
        var profile = await _profileRepository.FindAsync(x => x.TenantId == tenantId);
        if (profile == null)
        {
            throw new BusinessException("RenraTia:060001").WithData("tenantId", tenantId);
        }

        return profile;
    }

    /// <summary>
    /// The slug comes from TenantDomain:PlatformTenantSlug and falls back to "platform" when it is
    /// blank; the comparison ignores case, so a tenant named "Platform" matches the default.
    /// </summary>
    private bool IsPlatformSlug(string? tenantName)
    {
        var slug = _configuration["TenantDomain:PlatformTenantSlug"];
        if (string.IsNullOrWhiteSpace(slug))
        {
            slug = "platform";
        }

        return string.Equals(slug, tenantName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when no Default connection string is set; otherwise it returns the Host part
    /// parsed from it.
    /// </summary>
    private string? ResolveHostServer()
    {
        var connectionString = _configuration.GetConnectionString("Default");
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return null;
        }

        return PostgresConnectionStringParts.Parse(connectionString).Host;
    }

    /// <summary>
    /// The configuration binder returns null when the Branding:Tenants section is absent, so
    /// callers must allow for a null map.
    /// </summary>
    private Dictionary<string, string>? GetBrandMap()
    {
        return _configuration.GetSection("Branding:Tenants").Get<Dictionary<string, string>>();
    }

    /// <summary>
    /// Scans the map with a case-insensitive key match, skips blank values and trims the value it
    /// returns: the entry "north" -&gt; " North School " gives "North School" for a tenant named
    /// "North".
    /// </summary>
    private static string? ResolveConfiguredBrand(string? tenantName, IReadOnlyDictionary<string, string>? brandMap)
    {
        if (brandMap is null)
        {
            return null;
        }

        foreach (var item in brandMap)
        {
            if (string.Equals(item.Key, tenantName, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(item.Value))
            {
                return item.Value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Gives null outside an HTTP request, and the audit row then has no IP address.
    /// </summary>
    private string? GetClientIp()
    {
        return _httpContextAccessor.HttpContext?.Connection?.RemoteIpAddress?.ToString();
    }

    /// <summary>
    /// In-memory view of all tenants and their related rows, built fresh by LoadSnapshotAsync on
    /// each call and never cached between requests.
    /// </summary>
    private sealed class Snapshot
    {
        public List<Tenant> Tenants { get; init; } = new();
        public Dictionary<Guid, TenantProfile> Profiles { get; init; } = new();
        public Dictionary<Guid, TenantDatabase> Databases { get; init; } = new();
        public Dictionary<Guid, List<TenantDomain>> Domains { get; init; } = new();
        public Dictionary<Guid, Platform.Saas.TenantSubscription> Subscriptions { get; init; } = new();
        public string? HostServer { get; init; }
    }
}
