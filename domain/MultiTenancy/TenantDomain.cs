/*
 * A host name bound to one entry of a tenant (admin, teacher, student, website or an own domain),
 * the rules that normalize and build host names, the domain settings (section "TenantDomain") and
 * the manager that keeps every host bound to one tenant only.
 */
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace RenraTia.MultiTenancy;

/// <summary>
/// Website is an alias of Official: both are 3, so either one takes the bare-slug branch in
/// BuildHost.
/// </summary>
public enum TenantEntryType
{
    Admin = 0,
    Teacher = 1,
    Student = 2,
    Official = 3,
    Website = Official,
    OwnDomain = 4
}

/// <summary>
/// Holds a host bound to one tenant entry. The host is stored already normalized by the manager,
/// which also keeps it unique across all tenants.
/// </summary>
public class TenantDomain : CreationAuditedAggregateRoot<Guid>
{
    public virtual Guid TenantId { get; protected set; }
    public virtual string Host { get; protected set; } = null!;
    public virtual TenantEntryType Entry { get; protected set; }
    public virtual bool IsPrimary { get; protected set; }
    public virtual bool IsActive { get; protected set; }
    public virtual bool IsPlatformDomain { get; protected set; }
    public virtual string? RedirectToHost { get; protected set; }
    public virtual DateTime? CertificateExpiresAt { get; protected set; }
    public virtual DateTime? LastResolveFailedAt { get; protected set; }

    protected TenantDomain()
    {
    }

    /// <summary>
    /// Goes through Update, so a new domain starts with no redirect and no certificate expiry.
    /// </summary>
    public TenantDomain(Guid id, Guid tenantId, string host, TenantEntryType entry, bool isActive, bool isPrimary, bool isPlatformDomain)
        : base(id)
    {
        TenantId = tenantId;
        IsPlatformDomain = isPlatformDomain;
        Update(host, entry, isActive, isPrimary, null, null);
    }

    /// <summary>
    /// Replaces every field, so a null redirect or expiry clears the stored one. No normalization
    /// or uniqueness check happens here.
    /// </summary>
    public void Update(string host, TenantEntryType entry, bool isActive, bool isPrimary, string? redirectToHost, DateTime? certificateExpiresAt)
    {
        Host = host;
        Entry = entry;
        IsActive = isActive;
        IsPrimary = isPrimary;
        RedirectToHost = redirectToHost;
        CertificateExpiresAt = certificateExpiresAt;
    }

    public void SetActive(bool isActive) => IsActive = isActive;
}

public static class TenantDomainParser
{
    /// <summary>Lower-case host without scheme, path, port or trailing dot; "" when it is no DNS name.</summary>
    public static string NormalizeHost(string? host)
    {
        var value = (host ?? string.Empty).Trim().ToLowerInvariant();
        var scheme = value.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            value = value[(scheme + 3)..];
        }
        value = value.Split('/', '?', '#')[0];
        // Any colon counts as the port separator: only the text before the last one is kept.
        var port = value.LastIndexOf(':');
        if (port >= 0)
        {
            value = value[..port];
        }
        value = value.TrimEnd('.');
        // Only DNS names pass. IPv4 addresses are reported as IPv4 and empty text as Unknown, so
        // both yield "".
        return Uri.CheckHostName(value) == UriHostNameType.Dns ? value : string.Empty;
    }

    /// <summary>The website is the slug under the base domain, every other entry a name below it: admin.demo.example.com.</summary>
    public static string BuildHost(TenantEntryType entry, string slug, string baseDomain)
    {
        // Slug and base domain are trimmed, and the prefix is the lower-cased enum name. Teacher
        // with "demo" and "example.com" gives "teacher.demo.example.com", Official gives
        // "demo.example.com", and a result that is no DNS name comes back as "".
        var tenantHost = $"{slug.Trim()}.{baseDomain.Trim()}";
        return NormalizeHost(entry == TenantEntryType.Official ? tenantHost : $"{entry.ToString().ToLowerInvariant()}.{tenantHost}");
    }
}

/// <summary>
/// These defaults apply when the settings section leaves a value unset.
/// </summary>
public class TenantDomainSettings
{
    public string PlatformTenantSlug { get; set; } = "platform";

    public string BaseDomain { get; set; } = "renratia.local";

    /// <summary>
    /// The comparison ignores case, so a tenant named "Platform" matches the default slug.
    /// </summary>
    public bool IsPlatformSlug(string tenantName) => string.Equals(PlatformTenantSlug, tenantName, StringComparison.OrdinalIgnoreCase);

    public string GetDefaultBaseDomain() => BaseDomain;
}

public class TenantDomainManager : DomainService
{
    private readonly IRepository<TenantDomain, Guid> _repository;

    public TenantDomainManager(IRepository<TenantDomain, Guid> repository)
    {
        _repository = repository;
    }

    public async Task<TenantDomain> CreateAsync(Guid tenantId, string host, TenantEntryType entry, bool isActive, bool isPrimary,
        bool isPlatformTenant)
    {
        // With a null id, any existing domain with this host counts as a conflict. The
        // isPlatformTenant flag is stored as IsPlatformDomain.
        var normalized = await CheckHostAsync(host, null);
        var domain = new TenantDomain(GuidGenerator.Create(), tenantId, normalized, entry, isActive, isPrimary, isPlatformTenant);
        return await _repository.InsertAsync(domain, autoSave: true);
    }

    public async Task<TenantDomain> UpdateAsync(Guid id, string host, TenantEntryType entry, bool isActive, bool isPrimary,
        string? redirectToHost, DateTime? certificateExpiresAt)
    {
        var domain = await _repository.GetAsync(id);
        // A blank redirect means no redirect. Otherwise it is normalized, and text that fails
        // normalization raises the invalid-host error with the raw input. The redirect is not
        // checked for uniqueness.
        var redirect = string.IsNullOrWhiteSpace(redirectToHost) ? null : TenantDomainParser.NormalizeHost(redirectToHost);
        if (redirect == string.Empty)
        {
            throw new BusinessException("RenraTia:040003").WithData("host", redirectToHost!);
        }
        // The domain's own id is excluded from the check, so keeping its current host passes.
        domain.Update(await CheckHostAsync(host, id), entry, isActive, isPrimary, redirect, certificateExpiresAt);
        return await _repository.UpdateAsync(domain, autoSave: true);
    }

    public async Task SetActiveAsync(Guid id, bool isActive)
    {
        var domain = await _repository.GetAsync(id);
        domain.SetActive(isActive);
        await _repository.UpdateAsync(domain, autoSave: true);
    }

    public async Task DeleteAsync(Guid id) => await _repository.DeleteAsync(await _repository.GetAsync(id), autoSave: true);

    /// <summary>The tenant's domains, per entry the primary one first.</summary>
    public async Task<List<TenantDomain>> GetListByTenantAsync(Guid tenantId)
        => (await _repository.GetListAsync(x => x.TenantId == tenantId))
            .OrderBy(x => x.Entry).ThenByDescending(x => x.IsPrimary).ThenBy(x => x.Host).ToList();

    /// <summary>
    /// Returns the normalized host or throws: unusable text gives one error carrying the raw host,
    /// and a host held by another domain gives another error carrying the normalized one.
    /// </summary>
    private async Task<string> CheckHostAsync(string host, Guid? id)
    {
        var normalized = TenantDomainParser.NormalizeHost(host);
        if (normalized.Length == 0)
        {
            throw new BusinessException("RenraTia:040003").WithData("host", host ?? string.Empty);
        }
        // Compares normalized text as it is stored. When id is null, x.Id != id holds for every
        // row, so every domain is checked.
        if (await _repository.AnyAsync(x => x.Host == normalized && x.Id != id))
        {
            throw new BusinessException("RenraTia:040004").WithData("host", normalized);
        }
        return normalized;
    }
}
