/*
 * Stand-in for the EF Core mappings of ABP's modules (Identity, TenantManagement, AuditLogging,
 * PermissionManagement, SettingManagement, BlobStoring.Database), with ABP's table names.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.AuditLogging;
using Volo.Abp.BlobStoring.Database;
using Volo.Abp.Identity;
using Volo.Abp.PermissionManagement;
using Volo.Abp.SettingManagement;
using Volo.Abp.TenantManagement;

namespace Volo.Abp.EntityFrameworkCore
{
    public static class AbpFrameworkModel
    {
        /// <summary>The framework's aggregate roots, which get generic repositories.</summary>
        public static readonly Type[] EntityTypes =
        [
            typeof(IdentityUser), typeof(IdentityRole), typeof(OrganizationUnit), typeof(IdentitySecurityLog), typeof(IdentitySession),
            typeof(Tenant), typeof(AuditLog), typeof(PermissionGrant), typeof(Setting), typeof(DatabaseBlobContainer), typeof(DatabaseBlob)
        ];

        public static void ConfigureAbpFramework(this ModelBuilder builder)
        {
            // ABP's own mappings also set required columns, maximum lengths and further indexes.
            // This stub maps only the tables, the keys and the relations shown, and leaves
            // everything else to EF Core conventions.
            builder.Entity<IdentityUser>(b =>
            {
                b.ToTable("AbpUsers");
                b.HasMany(u => u.Roles).WithOne().HasForeignKey(r => r.UserId).IsRequired();
                b.HasMany(u => u.OrganizationUnits).WithOne().HasForeignKey(o => o.UserId).IsRequired();
                b.HasMany(u => u.Tokens).WithOne().HasForeignKey(t => t.UserId).IsRequired();
                b.HasIndex(u => u.NormalizedUserName);
            });
            builder.Entity<IdentityUserRole>(b =>
            {
                b.ToTable("AbpUserRoles");
                b.HasKey(r => new { r.UserId, r.RoleId });
            });
            // ABP keys this table by UserId and OrganizationUnitId together. Here each membership
            // row has its own Guid key instead.
            builder.Entity<IdentityUserOrganizationUnit>(b =>
            {
                b.ToTable("AbpUserOrganizationUnits");
                b.HasKey(o => o.Id);
                b.Property(o => o.Id).ValueGeneratedNever(); // set by the entity, so a membership added to a loaded user is inserted
            });
            builder.Entity<IdentityUserToken>(b =>
            {
                b.ToTable("AbpUserTokens");
                b.HasKey(t => new { t.UserId, t.LoginProvider, t.Name });
            });
            builder.Entity<IdentityRole>(b => b.ToTable("AbpRoles"));
            builder.Entity<OrganizationUnit>(b => b.ToTable("AbpOrganizationUnits"));
            builder.Entity<IdentitySecurityLog>(b => b.ToTable("AbpSecurityLogs"));
            builder.Entity<IdentitySession>(b => b.ToTable("AbpSessions"));

            builder.Entity<Tenant>(b =>
            {
                b.ToTable("AbpTenants");
                b.HasMany(t => t.ConnectionStrings).WithOne().HasForeignKey(c => c.TenantId).IsRequired();
            });
            builder.Entity<TenantConnectionString>(b =>
            {
                b.ToTable("AbpTenantConnectionStrings");
                b.HasKey(c => new { c.TenantId, c.Name });
            });

            builder.Entity<AuditLog>(b =>
            {
                b.ToTable("AbpAuditLogs");
                b.HasMany(a => a.Actions).WithOne().HasForeignKey(a => a.AuditLogId).IsRequired();
                b.HasMany(a => a.EntityChanges).WithOne().HasForeignKey(a => a.AuditLogId).IsRequired();
            });
            builder.Entity<AuditLogAction>(b => b.ToTable("AbpAuditLogActions"));
            builder.Entity<EntityChange>(b =>
            {
                b.ToTable("AbpEntityChanges");
                b.HasMany(c => c.PropertyChanges).WithOne().HasForeignKey(p => p.EntityChangeId).IsRequired();
            });
            builder.Entity<EntityPropertyChange>(b => b.ToTable("AbpEntityPropertyChanges"));

            builder.Entity<PermissionGrant>(b => b.ToTable("AbpPermissionGrants"));
            builder.Entity<Setting>(b => b.ToTable("AbpSettings"));
            builder.Entity<DatabaseBlobContainer>(b => b.ToTable("AbpBlobContainers"));
            builder.Entity<DatabaseBlob>(b => b.ToTable("AbpBlobs"));
        }
    }

    public static class AbpDbContextRegistration
    {
        /// <summary>
        /// Registers the unit-of-work provider of the project's DbContext (also as the default DbContext that
        /// the framework repositories use) and IRepository for its DbSets and for the framework's entities.
        /// </summary>
        public static IServiceCollection AddAbpDbContextWithFramework<TDbContext>(this IServiceCollection services)
            where TDbContext : DbContext
        {
            services.AddAbpDbContext<TDbContext>();
            services.AddTransient<IDbContextProvider<DbContext>>(sp => new DbContextProviderAdapter<TDbContext>(sp.GetRequiredService<IDbContextProvider<TDbContext>>()));
            foreach (var entityType in AbpFrameworkModel.EntityTypes)
            {
                AbpEfCoreServiceCollectionExtensions.AddRepository<TDbContext>(services, entityType);
            }
            return services;
        }

        private sealed class DbContextProviderAdapter<TDbContext>(IDbContextProvider<TDbContext> inner) : IDbContextProvider<DbContext>
            where TDbContext : DbContext
        {
            public async Task<DbContext> GetDbContextAsync() => await inner.GetDbContextAsync();
        }
    }
}
