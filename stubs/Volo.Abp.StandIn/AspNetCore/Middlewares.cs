/*
 * Stand-in for ABP's ASP.NET Core request localization, multi-tenancy and auditing middlewares: the
 * request's cultures are those of ILanguageProvider, read on each request; the request's tenant
 * comes from the signed-in user's tenant claim, else from the __tenant header (id or name), else
 * from the registered resolvers (e.g. the request host); every controller action writes an audit
 * log row with its action.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.AuditLogging;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Localization;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace Volo.Abp.AspNetCore.Mvc
{
    public class AbpTenantResolveOptions
    {
        public const string TenantKey = "__tenant";

        /// <summary>Resolvers tried in order after the header; each gives a tenant id or name, or null.</summary>
        public List<Func<HttpContext, Task<string?>>> Resolvers { get; } = [];
    }

    public static class AbpApplicationBuilderExtensions
    {
        public static IApplicationBuilder UseAbpRequestLocalization(this IApplicationBuilder app, Action<RequestLocalizationOptions>? optionsAction = null)
        {
            return app.Use(async (context, next) =>
            {
                var languages = await context.RequestServices.GetRequiredService<ILanguageProvider>().GetLanguagesAsync();
                var options = new RequestLocalizationOptions
                {
                    SupportedCultures = languages.Select(l => CultureInfo.GetCultureInfo(l.CultureName)).ToList(),
                    SupportedUICultures = languages.Select(l => CultureInfo.GetCultureInfo(l.UiCultureName)).ToList()
                };
                optionsAction?.Invoke(options);
                await new RequestLocalizationMiddleware(_ => next(), Microsoft.Extensions.Options.Options.Create(options), context.RequestServices.GetRequiredService<ILoggerFactory>())
                    .Invoke(context);
            });
        }

        public static IApplicationBuilder UseAbpMultiTenancy(this IApplicationBuilder app)
        {
            return app.Use(async (context, next) =>
            {
                var services = context.RequestServices;
                var currentTenant = services.GetRequiredService<ICurrentTenant>();
                string? tenantKey;
                if (context.User.Identity?.IsAuthenticated == true)
                {
                    tenantKey = context.User.FindFirst(AbpClaimTypes.TenantId)?.Value;
                }
                else
                {
                    // Only the __tenant header is read before the resolvers run, whereas ABP's own
                    // resolver also looks for __tenant in the query string, the route values and a
                    // cookie.
                    tenantKey = context.Request.Headers[AbpTenantResolveOptions.TenantKey].FirstOrDefault();
                    foreach (var resolver in services.GetRequiredService<IOptions<AbpTenantResolveOptions>>().Value.Resolvers)
                    {
                        if (!string.IsNullOrWhiteSpace(tenantKey))
                        {
                            break;
                        }
                        tenantKey = await resolver(context);
                    }
                }

                if (string.IsNullOrWhiteSpace(tenantKey))
                {
                    await next();
                    return;
                }

                var store = services.GetRequiredService<ITenantStore>();
                // A tenant that is found is used whether or not it is active, whereas ABP also
                // rejects an inactive tenant.
                var tenant = Guid.TryParse(tenantKey, out var id) ? await store.FindAsync(id) : await store.FindAsync(tenantKey);
                if (tenant == null)
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    await context.Response.WriteAsJsonAsync(new { error = new { code = "Volo.AbpIo.MultiTenancy:010001", message = "Tenant not found: " + tenantKey } });
                    return;
                }
                using (currentTenant.Change(tenant.Id, tenant.Name))
                {
                    await next();
                }
            });
        }

        public static IApplicationBuilder UseAbpAuditing(this IApplicationBuilder app)
        {
            return app.Use(async (context, next) =>
            {
                var stopwatch = Stopwatch.StartNew();
                var services = context.RequestServices;
                var startTime = services.GetRequiredService<IClock>().Now;
                try
                {
                    await next();
                }
                finally
                {
                    // Every controller action is logged, GET requests included, and no auditing
                    // options are consulted, whereas ABP by default skips GET requests that end
                    // without an exception, because IsEnabledForGetRequests defaults to false.
                    if (context.GetEndpoint()?.Metadata.GetMetadata<ControllerActionDescriptor>() is { } action)
                    {
                        await WriteAuditLogAsync(context, action, startTime, (int)stopwatch.ElapsedMilliseconds);
                    }
                }
            });
        }

        private static async Task WriteAuditLogAsync(HttpContext context, ControllerActionDescriptor action, DateTime startTime, int duration)
        {
            var services = context.RequestServices;
            try
            {
                var currentTenant = services.GetRequiredService<ICurrentTenant>();
                var principal = context.User;
                var tenantId = Guid.TryParse(principal.FindFirst(AbpClaimTypes.TenantId)?.Value, out var t) ? t : currentTenant.Id;
                var info = context.Items[AbpConventionalActionFilter.AuditItemKey] as AuditActionInfo;
                var exception = context.Items["__abp_exception"] as Exception;
                var guidGenerator = services.GetRequiredService<IGuidGenerator>();
                // ApplicationName is a fixed value here, whereas ABP takes it from
                // AbpAuditingOptions.ApplicationName.
                var log = new AuditLog(guidGenerator.Create())
                {
                    ApplicationName = "RenraTia",
                    UserId = Guid.TryParse(principal.FindFirst(AbpClaimTypes.UserId)?.Value, out var u) ? u : null,
                    UserName = principal.FindFirst(AbpClaimTypes.UserName)?.Value,
                    TenantId = tenantId,
                    TenantName = currentTenant.Name,
                    ExecutionTime = startTime,
                    ExecutionDuration = duration,
                    ClientIpAddress = context.Connection.RemoteIpAddress?.ToString(),
                    ClientId = principal.FindFirst(AbpClaimTypes.ClientId)?.Value,
                    CorrelationId = context.TraceIdentifier,
                    BrowserInfo = context.Request.Headers.UserAgent.ToString(),
                    HttpMethod = context.Request.Method,
                    Url = context.Request.Path + context.Request.QueryString,
                    HttpStatusCode = context.Response.StatusCode,
                    Exceptions = exception?.ToString()
                };
                log.Actions.Add(new AuditLogAction(guidGenerator.Create(), log.Id, tenantId)
                {
                    ServiceName = info?.ServiceName ?? action.ControllerTypeInfo.FullName,
                    MethodName = info?.MethodName ?? action.MethodInfo.Name,
                    Parameters = info?.Parameters ?? "{}",
                    ExecutionTime = startTime,
                    ExecutionDuration = duration
                });
                using (currentTenant.Change(tenantId))
                using (var uow = services.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true))
                {
                    await services.GetRequiredService<IRepository<AuditLog, Guid>>().InsertAsync(log);
                    await uow.CompleteAsync();
                }
            }
            catch (Exception ex)
            {
                services.GetRequiredService<ILoggerFactory>().CreateLogger("Volo.Abp.Auditing").LogWarning(ex, "Could not write the audit log");
            }
        }
    }
}
