/*
 * Tenant entry domains: DTOs, the app service interface, and the resolver that maps a request host
 * to its tenant.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.MultiTenancy;

/// <summary>
/// Read model of an entry host. TenantName is nullable and sits beside the TenantId it belongs to.
/// </summary>
public class TenantDomainDto : EntityDto<Guid>
{
    public Guid TenantId { get; set; }
    public string? TenantName { get; set; }
    public string Host { get; set; } = null!;
    public TenantEntryType Entry { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsActive { get; set; }
    public bool IsPlatformDomain { get; set; }
    public string? RedirectToHost { get; set; }
    public DateTime? CertificateExpiresAt { get; set; }
    public DateTime? LastResolveFailedAt { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// IsActive starts true, so a domain created without setting it is active, while IsPrimary starts
/// false.
/// </summary>
public class CreateUpdateTenantDomainDto
{
    public Guid TenantId { get; set; }
    [Required]
    public string Host { get; set; } = null!;
    public TenantEntryType Entry { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsPrimary { get; set; }
    public string? RedirectToHost { get; set; }
    public DateTime? CertificateExpiresAt { get; set; }
}

/// <summary>
/// One entry point of a tenant. IsBound is stored separately from Host, so a link can carry a host
/// string whether or not it is bound.
/// </summary>
public class TenantEntryLinkDto
{
    public TenantEntryType Entry { get; set; }
    public string EntryName { get; set; } = null!;
    public string Host { get; set; } = null!;
    public bool IsBound { get; set; }
}

public interface ITenantDomainAppService : IApplicationService
{
    /// <summary>
    /// tenantId defaults to null, so the list can be called without naming a tenant.
    /// </summary>
    Task<List<TenantDomainDto>> GetListAsync(Guid? tenantId = null, CancellationToken cancellationToken = default);
    Task<TenantDomainDto> GetAsync(Guid id, CancellationToken cancellationToken = default);
    Task<TenantDomainDto> CreateAsync(CreateUpdateTenantDomainDto input, CancellationToken cancellationToken = default);
    Task<TenantDomainDto> UpdateAsync(Guid id, CreateUpdateTenantDomainDto input, CancellationToken cancellationToken = default);
    Task SetActiveAsync(Guid id, bool isActive, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    Task<List<TenantEntryLinkDto>> GetEntryLinksAsync(Guid tenantId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Found tells the outcome, while Id, TenantId, TenantName and Entry are nullable so they can stay
/// empty when nothing matched.
/// </summary>
public class TenantDomainResolveResultDto
{
    public string Host { get; set; } = null!;
    /// <summary>Why nothing was found: invalid-host, not-bound, disabled, tenant-not-found or parse-error.</summary>
    public string? Reason { get; set; }
    public bool Found { get; set; }
    public Guid? Id { get; set; }
    public Guid? TenantId { get; set; }
    public string? TenantName { get; set; }
    public TenantEntryType? Entry { get; set; }
    public bool IsPlatformDomain { get; set; }
    public string? RedirectToHost { get; set; }
}

/// <summary>
/// Does not derive from IApplicationService, unlike the app service interfaces here, so ABP's
/// application service conventions do not apply to it.
/// </summary>
public interface ITenantDomainResolver
{
    /// <summary>
    /// Takes the raw host string and answers with a result object instead of throwing, giving the
    /// failure cause in Reason.
    /// </summary>
    Task<TenantDomainResolveResultDto> ResolveAsync(string host, CancellationToken cancellationToken = default);
}
