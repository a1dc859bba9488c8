/*
 * Host-side multi-tenancy tables: tenant databases, entry domains, profiles and their operation
 * audits, content publish batches and their per-tenant results.
 */
using Microsoft.EntityFrameworkCore;
using RenraTia.MultiTenancy;

namespace RenraTia.EntityFrameworkCore;

public partial class RenraTiaDbContext
{
    public DbSet<TenantDatabase> TenantDatabases { get; set; } = null!;
    public DbSet<TenantDomain> TenantDomains { get; set; } = null!;
    public DbSet<TenantProfile> TenantProfiles { get; set; } = null!;
    public DbSet<TenantOperationAuditLog> TenantOperationAuditLogs { get; set; } = null!;
    public DbSet<ContentPublishRecord> ContentPublishRecords { get; set; } = null!;
    public DbSet<TenantContentPublishResult> TenantContentPublishResults { get; set; } = null!;
}
