/*
 * One database record and one profile per tenant; a host name is bound once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenraTia.MultiTenancy;

namespace RenraTia.EntityFrameworkCore.MultiTenancy;

/// <summary>
/// TenantId has a unique index, so saving a second database record for the same tenant fails at the
/// database.
/// </summary>
public class TenantDatabaseConfiguration : IEntityTypeConfiguration<TenantDatabase>
{
    public void Configure(EntityTypeBuilder<TenantDatabase> builder) => builder.HasIndex(x => x.TenantId).IsUnique();
}

/// <summary>
/// The same rule allows at most one profile per tenant.
/// </summary>
public class TenantProfileConfiguration : IEntityTypeConfiguration<TenantProfile>
{
    public void Configure(EntityTypeBuilder<TenantProfile> builder) => builder.HasIndex(x => x.TenantId).IsUnique();
}

/// <summary>
/// Host is unique across all tenants, so one host name matches at most one tenant's domain row.
/// </summary>
public class TenantDomainConfiguration : IEntityTypeConfiguration<TenantDomain>
{
    public void Configure(EntityTypeBuilder<TenantDomain> builder) => builder.HasIndex(x => x.Host).IsUnique();
}
