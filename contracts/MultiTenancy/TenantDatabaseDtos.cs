/*
 * Tenant databases: DTOs and app service interfaces of the database records and of provisioning.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.MultiTenancy
{
    /// <summary>
    /// Read model of a tenant database. It carries no password text; HasPassword only reports
    /// whether one is stored.
    /// </summary>
    public class TenantDatabaseDto : EntityDto<Guid>
    {
        public Guid TenantId { get; set; }
        public string? TenantName { get; set; }
        /// <summary>
        /// Server, DatabaseName and UserName use null!, so they begin null on a new instance even
        /// though they are typed as non-null.
        /// </summary>
        public string Server { get; set; } = null!;
        public int? Port { get; set; }
        public string DatabaseName { get; set; } = null!;
        public string UserName { get; set; } = null!;
        public bool HasPassword { get; set; }
        public string? ServerGroup { get; set; }
        /// <summary>
        /// Status sits beside separate migration, content-version and health-check fields, so a
        /// caller reads each of these on its own instead of deriving one from another.
        /// </summary>
        public TenantDatabaseStatus Status { get; set; }
        public DateTime? LastMigratedAt { get; set; }
        public string? LastError { get; set; }
        public string? LastContentVersion { get; set; }
        public DateTime? LastHealthCheckAt { get; set; }
        public bool? IsHealthy { get; set; }
        public string? LastHealthMessage { get; set; }
    }

    /// <summary>
    /// Serves both CreateAsync and UpdateAsync. Only DatabaseName is mandatory; Server, Port,
    /// UserName, Password and ServerGroup may be left null.
    /// </summary>
    public class CreateUpdateTenantDatabaseDto
    {
        public Guid TenantId { get; set; }
        /// <summary>
        /// ABP validates application service inputs against data annotations, and RequiredAttribute
        /// rejects a null, empty or whitespace-only DatabaseName before the service method runs.
        /// </summary>
        [Required]
        public string DatabaseName { get; set; } = null!;
        public string? Server { get; set; }
        public int? Port { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public string? ServerGroup { get; set; }
    }

    /// <summary>
    /// Result of TestConnectionAsync. Success and Error describe the attempt as a whole, while
    /// DatabaseExists and LastAppliedMigration are reported as separate fields.
    /// </summary>
    public class TenantDatabaseTestResultDto
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public long ElapsedMilliseconds { get; set; }
        public string? ServerVersion { get; set; }
        public bool DatabaseExists { get; set; }
        public string? LastAppliedMigration { get; set; }
    }

    public interface ITenantDatabaseAppService : IApplicationService
    {
        Task<List<TenantDatabaseDto>> GetListAsync(CancellationToken cancellationToken = default);
        Task<TenantDatabaseDto> GetByTenantIdAsync(Guid tenantId, CancellationToken cancellationToken = default);
        Task<TenantDatabaseDto> CreateAsync(CreateUpdateTenantDatabaseDto input, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes the tenant id as a parameter even though the input also has a TenantId property,
        /// so a caller sets both to the same tenant.
        /// </summary>
        Task<TenantDatabaseDto> UpdateAsync(Guid tenantId, CreateUpdateTenantDatabaseDto input, CancellationToken cancellationToken = default);
        Task DeleteAsync(Guid tenantId, CancellationToken cancellationToken = default);
        Task<TenantDatabaseTestResultDto> TestConnectionAsync(Guid tenantId, CancellationToken cancellationToken = default);
    }
}

namespace RenraTia.MultiTenancy.Provisioning
{
    /// <summary>
    /// Only TenantName is required. DatabaseName and Slug are optional strings, and the two flags
    /// default to false.
    /// </summary>
    public class ProvisionNewTenantInput
    {
        [Required]
        public string TenantName { get; set; } = null!;
        public string? DatabaseName { get; set; }
        public string? Slug { get; set; }
        public bool IsPlatformTenant { get; set; }
        public bool CreateDomains { get; set; }
    }

    /// <summary>
    /// One step of a provisioning run. Skipped is separate from Success, so a report can show a
    /// step that did not run apart from one that failed.
    /// </summary>
    public class TenantProvisioningStepDto
    {
        public int Order { get; set; }
        public string Name { get; set; } = null!;
        public bool Success { get; set; }
        public bool Skipped { get; set; }
        public string? Message { get; set; }
        public long ElapsedMilliseconds { get; set; }
    }

    /// <summary>
    /// Steps and EntryLinks start as empty lists, so a report holds no null collections even when
    /// no step has been added.
    /// </summary>
    public class TenantProvisioningReportDto
    {
        public Guid TenantId { get; set; }
        public string? TenantName { get; set; }
        public List<TenantProvisioningStepDto> Steps { get; set; } = new();
        public bool Success { get; set; }
        public long ElapsedMilliseconds { get; set; }
        /// <summary>
        /// TenantEntryLinkDto is declared in the enclosing RenraTia.MultiTenancy namespace, and C#
        /// resolves outer-namespace names inside this nested namespace without a using.
        /// </summary>
        public List<TenantEntryLinkDto> EntryLinks { get; set; } = new();
    }

    public interface ITenantProvisioningAppService : IApplicationService
    {
        /// <summary>
        /// Works on a tenant that already exists, by id, while CreateTenantWithDatabasesAsync takes
        /// a name and optional settings; both return the same report shape.
        /// </summary>
        Task<TenantProvisioningReportDto> ProvisionAsync(Guid tenantId, CancellationToken cancellationToken = default);
        Task<TenantProvisioningReportDto> CreateTenantWithDatabasesAsync(ProvisionNewTenantInput input, CancellationToken cancellationToken = default);
    }
}
