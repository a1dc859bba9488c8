/*
 * A tenant's quotas: the limits of the edition of its latest subscription, and (on request) what it
 * uses now: users, granted textbooks, organization units and stored bytes (a blob shared by several
 * file records counts once). Storage is enforced before a new blob is written.
 */
using RenraTia.AppFileDescriptors;
using RenraTia.TextbookInfo;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Saas;

/// <summary>
/// Contract for tenant quotas. A null tenant id in GetSnapshotAsync means the current tenant.
/// EnsureStorageAvailableAsync always checks the current tenant, and it relies on the counts being
/// included.
/// </summary>
public interface ITenantQuotaService
{
    /// <summary>Quotas of the tenant (the current one when null); counts only when asked for.</summary>
    Task<TenantQuotaSnapshot> GetSnapshotAsync(Guid? tenantId, bool includeCounts);

    /// <summary>Throws when the current tenant's edition has no room for <paramref name="bytes"/> more.</summary>
    Task EnsureStorageAvailableAsync(long bytes);
}

/// <summary>
/// Plain result object. When there is no tenant, or no subscription with an existing edition,
/// HasEdition stays false and every Max field stays 0. The Current fields stay 0 unless counts were
/// requested.
/// </summary>
public class TenantQuotaSnapshot
{
    public Guid? TenantId { get; set; }
    public Guid? EditionId { get; set; }
    public string? EditionCode { get; set; }
    public string? EditionName { get; set; }
    public int MaxUsers { get; set; }
    public int MaxStorageMb { get; set; }
    public int MaxTextbooks { get; set; }
    public int MaxOrganizationUnits { get; set; }
    public int CurrentUsers { get; set; }
    public int CurrentTextbooks { get; set; }
    public int CurrentOrganizationUnits { get; set; }
    public long CurrentStorageBytes { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public bool IsTrial { get; set; }
    public bool IsExpired { get; set; }
    public bool HasEdition { get; set; }
    public int RemainingDays { get; set; }
}

public class TenantQuotaService : DomainService, ITenantQuotaService
{
    private readonly IRepository<TenantSubscription, Guid> _subscriptionRepository;
    private readonly IRepository<TenantEdition, Guid> _editionRepository;
    private readonly IRepository<IdentityUser, Guid> _userRepository;
    private readonly IRepository<OrganizationUnit, Guid> _organizationUnitRepository;
    private readonly IRepository<TenantTextbookGrant, Guid> _textbookGrantRepository;
    private readonly IRepository<AppFileDescriptor, Guid> _fileRepository;
    /// <summary>
    /// Used to switch off the IMultiTenant filter. With the filter off, subscriptions and editions
    /// are found by the explicit TenantId whatever the current tenant is.
    /// </summary>
    private readonly IDataFilter _dataFilter;

    public TenantQuotaService(
        IRepository<TenantSubscription, Guid> subscriptionRepository,
        IRepository<TenantEdition, Guid> editionRepository,
        IRepository<IdentityUser, Guid> userRepository,
        IRepository<OrganizationUnit, Guid> organizationUnitRepository,
        IRepository<TenantTextbookGrant, Guid> textbookGrantRepository,
        IRepository<AppFileDescriptor, Guid> fileRepository,
        IDataFilter dataFilter)
    {
        _subscriptionRepository = subscriptionRepository;
        _editionRepository = editionRepository;
        _userRepository = userRepository;
        _organizationUnitRepository = organizationUnitRepository;
        _textbookGrantRepository = textbookGrantRepository;
        _fileRepository = fileRepository;
        _dataFilter = dataFilter;
    }

    public async Task<TenantQuotaSnapshot> GetSnapshotAsync(Guid? tenantId, bool includeCounts)
    {
        // Falls back to the current tenant. If that is also null (host context), the snapshot
        // carries only a null TenantId and all defaults.
        tenantId ??= CurrentTenant.Id;
        var snapshot = new TenantQuotaSnapshot { TenantId = tenantId };
        if (tenantId == null)
        {
            return snapshot;
        }

        // This scope lasts to the end of the block, counts included. That is why every query below
        // filters on TenantId itself.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var now = Clock.Now;
            // Loads all of the tenant's subscriptions and keeps the one with the latest StartTime,
            // so a newer subscription supersedes an older one even if the newer one has expired.
            // No subscriptions gives null.
            var subscription = (await _subscriptionRepository.GetListAsync(x => x.TenantId == tenantId))
                .OrderByDescending(x => x.StartTime).FirstOrDefault();
            // An edition that FindAsync cannot find leaves HasEdition false even though a
            // subscription exists.
            var edition = subscription == null ? null : await _editionRepository.FindAsync(subscription.EditionId);
            if (subscription != null && edition != null)
            {
                snapshot.HasEdition = true;
                snapshot.EditionId = edition.Id;
                snapshot.EditionCode = edition.Code;
                snapshot.EditionName = edition.Name;
                snapshot.MaxUsers = edition.MaxUsers;
                snapshot.MaxStorageMb = edition.MaxStorageMb;
                snapshot.MaxTextbooks = edition.MaxTextbooks;
                snapshot.MaxOrganizationUnits = edition.MaxOrganizationUnits;
                snapshot.StartTime = subscription.StartTime;
                snapshot.EndTime = subscription.EndTime;
                snapshot.IsTrial = subscription.IsTrial;
                // IsExpired and RemainingDays are both worked out from the same `now`, so the two
                // values agree with each other.
                snapshot.IsExpired = !subscription.IsEffective(now);
                snapshot.RemainingDays = subscription.RemainingDays(now);
            }

            // Counts are taken only on request. The current tenant is switched to the requested
            // one for the rest of the block, so the repositories read that tenant's data.
            if (includeCounts)
            {
                // Usage is the school's own data, counted in its database.
                using var tenant = CurrentTenant.Change(tenantId);
                snapshot.CurrentUsers = await _userRepository.CountAsync(x => x.TenantId == tenantId);
                snapshot.CurrentOrganizationUnits = await _organizationUnitRepository.CountAsync(x => x.TenantId == tenantId);
                snapshot.CurrentTextbooks = await _textbookGrantRepository.CountAsync(x => x.TenantId == tenantId);
                // Projects only Id, BlobName and Size, then materialises the list in memory so
                // DistinctBy can run.
                var blobs = await AsyncExecuter.ToListAsync((await _fileRepository.GetQueryableAsync())
                    .Where(x => x.TenantId == tenantId).Select(x => new { x.Id, x.BlobName, x.Size }));
                // File records that share a BlobName count once. A record without a BlobName is
                // keyed by its own Id in "N" format, so it always counts alone. Example: two
                // records on blob "a" of 100 bytes plus one record with a null BlobName of 50
                // bytes give 150. DistinctBy keeps the first record's Size.
                snapshot.CurrentStorageBytes = blobs.DistinctBy(x => x.BlobName ?? x.Id.ToString("N")).Sum(x => x.Size);
            }
        }

        return snapshot;
    }

    public async Task EnsureStorageAvailableAsync(long bytes)
    {
        // Counts are needed here. In a host context with no current tenant, HasEdition is false
        // and the method returns without any check.
        var snapshot = await GetSnapshotAsync(null, true);
        // A missing edition, or a MaxStorageMb of 0 or less, means no storage check is made.
        if (!snapshot.HasEdition || snapshot.MaxStorageMb <= 0)
        {
            return;
        }

        // The long multipliers keep the product from overflowing int. For example, 2048 MB gives
        // 2,147,483,648 bytes, which is one more than int.MaxValue.
        var limit = snapshot.MaxStorageMb * 1024L * 1024L;
        // Reaching the limit exactly is allowed. With 10 MB (10,485,760 bytes) and 10,000,000
        // bytes in use, an upload of 485,760 bytes passes and one of 485,761 bytes throws.
        if (snapshot.CurrentStorageBytes + bytes > limit)
        {
            // The error code doubles as a localization key. usedMb is in MB rounded to two places,
            // so 1,572,864 bytes reports 1.5.
            throw new BusinessException("RenraTia:Saas:StorageQuotaExceeded")
                .WithData("usedMb", Math.Round(snapshot.CurrentStorageBytes / 1048576m, 2))
                .WithData("maxMb", snapshot.MaxStorageMb);
        }
    }
}
