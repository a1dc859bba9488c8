/*
 * The host module: MVC with the application services as controllers, cookie sign-in (each request
 * refreshes its session's heartbeat) and open API keys, SignalR, Redis as the distributed cache,
 * the system log sink, the background-worker switch, the tenant of a registered entry domain, and
 * at start-up the database schema and the host admin seed (before any worker starts).
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using RenraTia.Data;
using RenraTia.Controllers;
using RenraTia.EntityFrameworkCore;
using RenraTia.MultiTenancy;
using RenraTia.Platform.Logging;
using RenraTia.Platform.OpenApi;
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

/// <summary>
/// Wires authentication, caching, logging and tenant resolution into the host, and prepares the
/// database before the application starts.
/// </summary>
[DependsOn(typeof(RenraTiaApplicationModule), typeof(RenraTiaEntityFrameworkCoreModule))]
public class RenraTiaHttpApiHostModule : AbpModule
{
    /// <summary>
    /// The cookie scheme is the default; requests carrying an API key leave it through
    /// ForwardDefaultSelector.
    /// </summary>
    public const string AuthenticationScheme = CookieAuthenticationDefaults.AuthenticationScheme;

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        var configuration = services.GetConfiguration();

        // Exposes the application services as controllers, along with the host assembly's own
        // controllers such as the callback and identity endpoints.
        services.AddAbpConventionalControllers()
            .AddApplicationPartsOf(typeof(RenraTiaApplicationModule).Assembly, typeof(RenraTiaHttpApiHostModule).Assembly);

        services.AddAuthentication(AuthenticationScheme)
            .AddCookie(AuthenticationScheme, options =>
            {
                options.Cookie.Name = ".RenraTia.Auth";
                // An unauthenticated API call gets a 401 rather than a redirect to a sign-in page;
                // the access-denied handler does the same with a 403.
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
                // Any request with an X-Api-Key header is handled entirely by the ApiKey scheme,
                // even if it also carries the cookie. Returning null keeps the cookie handler.
                options.ForwardDefaultSelector = ctx =>
                    ctx.Request.Headers.ContainsKey(ApiKeyAuthenticationHandler.HeaderName) ? ApiKeyAuthenticationHandler.SchemeName : null;
            })
            .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, ApiKeyAuthenticationHandler>(
                ApiKeyAuthenticationHandler.SchemeName, null);
        services.AddAuthorization();
        services.AddSignalR();

        // Without configuration this falls back to a local Redis on port 6379; the same string
        // feeds both the distributed cache and the multiplexer.
        var redis = configuration["Redis:Configuration"] ?? "localhost:6379";
        services.AddStackExchangeRedisCache(options => options.Configuration = redis);
        services.AddSingleton<IConnectionMultiplexer>(_ =>
        {
            var redisOptions = ConfigurationOptions.Parse(redis);
            // With AbortOnConnectFail off, the connect does not throw when Redis is unreachable at
            // first use. ValidateSessionAsync uses this multiplexer for heartbeats.
            redisOptions.AbortOnConnectFail = false;
            return ConnectionMultiplexer.Connect(redisOptions);
        });

        // Registered as an ILoggerProvider singleton, so the host's logging picks up the system
        // log sink.
        services.AddSingleton<Microsoft.Extensions.Logging.ILoggerProvider, AppLogEntryLoggerProvider>();

        // Adds domain lookup to the tenant resolvers that are already configured.
        Configure<AbpTenantResolveOptions>(options => options.Resolvers.Add(ResolveTenantByDomainAsync));

        Configure<AbpBackgroundWorkerOptions>(options =>
        {
            // Workers run unless BackgroundWorkers:IsEnabled is set to false.
            options.IsEnabled = configuration.GetValue("BackgroundWorkers:IsEnabled", true);
        });
    }

    /// <summary>The tenant whose active entry domain is the request's host.</summary>
    private static async Task<string?> ResolveTenantByDomainAsync(HttpContext context)
    {
        var services = context.RequestServices;
        // The lookup runs in a unit of work of its own rather than joining one that may be open.
        using var uow = services.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true);
        var result = await services.GetRequiredService<ITenantDomainResolver>().ResolveAsync(context.Request.Host.Value ?? string.Empty, context.RequestAborted);
        // A host with no active entry domain gives null, which leaves the tenant to the other
        // resolvers.
        return result.Found ? result.TenantId.ToString() : null;
    }

    /// <summary>A cookie whose session was removed (signed out or forced out) is no longer accepted; an accepted one keeps its heartbeat alive.</summary>
    private static async Task ValidateSessionAsync(CookieValidatePrincipalContext context)
    {
        var sessionId = context.Principal?.FindFirst(AbpClaimTypes.SessionId)?.Value;
        // A cookie without a session claim is accepted without any session check.
        if (sessionId == null)
        {
            return;
        }
        var services = context.HttpContext.RequestServices;
        // A missing or unparsable tenant claim means the session is looked up on the host.
        var tenantId = Guid.TryParse(context.Principal!.FindFirst(AbpClaimTypes.TenantId)?.Value, out var t) ? t : (Guid?)null;
        using (services.GetRequiredService<Volo.Abp.MultiTenancy.ICurrentTenant>().Change(tenantId))
        using (services.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true))
        {
            var sessions = services.GetRequiredService<Volo.Abp.Domain.Repositories.IRepository<IdentitySession, Guid>>();
            if (!await Volo.Abp.Domain.Repositories.RepositoryAsyncExtensions.AnyAsync(sessions, s => s.SessionId == sessionId))
            {
                // Rejecting the principal leaves the request unauthenticated, so the cookie stops
                // working once its session row is gone.
                context.RejectPrincipal();
            }
            else if (Guid.TryParse(context.Principal.FindFirst(AbpClaimTypes.UserId)?.Value, out var userId))
            {
                // The heartbeat is refreshed only when the session exists and the user id claim
                // parses as a GUID.
                AccountController.TouchHeartbeat(services.GetRequiredService<IConnectionMultiplexer>(), userId);
            }
        }
    }

    /// <summary>
    /// This runs in pre-initialization, so the schema and the host admin exist before any
    /// background worker starts.
    /// </summary>
    public override async Task OnPreApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        var services = context.ServiceProvider;
        using var scope = services.CreateScope();
        // The connection string is read from the root configuration, and the ! assumes it is
        // configured.
        var connectionString = services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>().GetConnectionString(ConnectionStrings.DefaultConnectionStringName)!;
        await scope.ServiceProvider.GetRequiredService<RenraTiaSchemaCreator>().EnsureCreatedAsync(connectionString);
        // Passing null seeds the host rather than a tenant.
        await scope.ServiceProvider.GetRequiredService<RenraTiaIdentityDataSeeder>().SeedAsync(null);
    }
}
