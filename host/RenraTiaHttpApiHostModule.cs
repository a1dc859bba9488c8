/*
 * The host module: MVC with the application services as controllers, cookie sign-in, SignalR, Redis as the
 * distributed cache, the background-worker switch, and at start-up the database schema and the
 * host admin seed (before any worker starts).
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using RenraTia.Data;
using RenraTia.EntityFrameworkCore;
using StackExchange.Redis;
using Volo.Abp;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Data;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Identity;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;

namespace RenraTia;

[DependsOn(typeof(RenraTiaApplicationModule), typeof(RenraTiaEntityFrameworkCoreModule))]
public class RenraTiaHttpApiHostModule : AbpModule
{
    public const string AuthenticationScheme = CookieAuthenticationDefaults.AuthenticationScheme;

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        var configuration = services.GetConfiguration();

        services.AddAbpConventionalControllers()
            .AddApplicationPartsOf(typeof(RenraTiaApplicationModule).Assembly, typeof(RenraTiaHttpApiHostModule).Assembly);

        services.AddAuthentication(AuthenticationScheme)
            .AddCookie(AuthenticationScheme, options =>
            {
                options.Cookie.Name = ".RenraTia.Auth";
                options.Events.OnRedirectToLogin = ctx =>
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return Task.CompletedTask;
                };
                options.Events.OnRedirectToAccessDenied = ctx =>
                {
                    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return Task.CompletedTask;
                };
                options.Events.OnValidatePrincipal = ValidateSessionAsync;
            });
        services.AddAuthorization();
        services.AddSignalR();

        var redis = configuration["Redis:Configuration"] ?? "localhost:6379";
        services.AddStackExchangeRedisCache(options => options.Configuration = redis);
        services.AddSingleton<IConnectionMultiplexer>(_ =>
        {
            var redisOptions = ConfigurationOptions.Parse(redis);
            redisOptions.AbortOnConnectFail = false;
            return ConnectionMultiplexer.Connect(redisOptions);
        });

        Configure<AbpBackgroundWorkerOptions>(options =>
        {
            options.IsEnabled = configuration.GetValue("BackgroundWorkers:IsEnabled", true);
        });
    }

    /// <summary>A cookie whose session was removed (signed out or forced out) is no longer accepted.</summary>
    private static async Task ValidateSessionAsync(CookieValidatePrincipalContext context)
    {
        var sessionId = context.Principal?.FindFirst(AbpClaimTypes.SessionId)?.Value;
        if (sessionId == null)
        {
            return;
        }
        var services = context.HttpContext.RequestServices;
        var tenantId = Guid.TryParse(context.Principal!.FindFirst(AbpClaimTypes.TenantId)?.Value, out var t) ? t : (Guid?)null;
        using (services.GetRequiredService<Volo.Abp.MultiTenancy.ICurrentTenant>().Change(tenantId))
        using (services.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true))
        {
            var sessions = services.GetRequiredService<Volo.Abp.Domain.Repositories.IRepository<IdentitySession, Guid>>();
            if (!await Volo.Abp.Domain.Repositories.RepositoryAsyncExtensions.AnyAsync(sessions, s => s.SessionId == sessionId))
            {
                context.RejectPrincipal();
            }
        }
    }

    public override async Task OnPreApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        var services = context.ServiceProvider;
        using var scope = services.CreateScope();
        var connectionString = services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>().GetConnectionString(ConnectionStrings.DefaultConnectionStringName)!;
        await using (var dbContext = UnitOfWorkDbContextProvider<RenraTiaDbContext>.CreateDbContext(scope.ServiceProvider, connectionString))
        {
            await dbContext.Database.EnsureCreatedAsync();
        }
        await scope.ServiceProvider.GetRequiredService<RenraTiaIdentityDataSeeder>().SeedAsync(null);
    }
}
