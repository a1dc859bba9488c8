/*
 * The EF Core module: RenraTiaDbContext on PostgreSQL (Npgsql, DateTime as timestamp without time
 * zone as the code's local clock gives it), with the repositories of its entities; those of the
 * platform's records go through RenraTiaPlatformDbContext (the host's database).
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace RenraTia.EntityFrameworkCore;

[DependsOn(typeof(RenraTiaDomainModule))]
public class RenraTiaEntityFrameworkCoreModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAbpDbContextWithFramework<RenraTiaDbContext>();
        context.Services.AddTransient<IDbContextProvider<RenraTiaPlatformDbContext>, UnitOfWorkDbContextProvider<RenraTiaPlatformDbContext>>();
        foreach (var entityType in RenraTiaPlatformDbContext.EntityTypes)
        {
            AbpEfCoreServiceCollectionExtensions.AddRepository<RenraTiaPlatformDbContext>(context.Services, entityType);
        }
        Configure<AbpDbContextOptions>(options =>
        {
            options.Configure(ctx => ctx.DbContextOptions.UseNpgsql(ctx.ConnectionString));
        });
    }
}
