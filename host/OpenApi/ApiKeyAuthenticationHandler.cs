/*
 * The open API entry: a request carrying a client's key ("keyId.secret") in the X-Api-Key header
 * acts as the client's bound user. A wrong, disabled or expired key (or a caller IP the client does
 * not allow) is refused. Every such request writes an ApiCallLog row when its response starts.
 */
using System.Diagnostics;
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Platform.OpenApi;

/// <summary>
/// Authenticates a request by its X-Api-Key header and records the call in ApiCallLog.
/// </summary>
public class ApiKeyAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    /// <summary>
    /// The cookie scheme in RenraTiaHttpApiHostModule forwards to this name whenever the header is
    /// present.
    /// </summary>
    public const string SchemeName = "ApiKey";
    public const string HeaderName = "X-Api-Key";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var started = Stopwatch.GetTimestamp();
        // A missing header becomes an empty string, which matches no client and ends in
        // "InvalidKey".
        var apiKey = Request.Headers[HeaderName].ToString().Trim();
        var dot = apiKey.IndexOf('.');
        // The key id is the text before the first dot: "abc.xyz" gives key id "abc" and secret
        // "xyz". With no dot, or a dot at the start, the whole key serves as the id, and dot <= 0
        // then gives "InvalidKey".
        var keyId = dot > 0 ? apiKey[..dot] : apiKey;
        var ip = Context.Connection.RemoteIpAddress?.ToString();
        var services = Context.RequestServices;
        var now = services.GetRequiredService<IClock>().Now;

        ApiClient? client;
        string? failReason = null;
        ClaimsPrincipal? principal = null;
        // The tenant filter is off so that the KeyId lookup spans the clients of all tenants.
        using (services.GetRequiredService<IDataFilter>().Disable<IMultiTenant>())
        using (var uow = services.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true))
        {
            var clients = services.GetRequiredService<IRepository<ApiClient, Guid>>();
            client = await clients.FirstOrDefaultAsync(c => c.KeyId == keyId);
            // The order of the checks picks the reason. A client that is both disabled and expired
            // reports "Disabled". Verify runs only when a client was found and a secret follows
            // the dot.
            failReason = client == null || dot <= 0 || !ApiClientSecret.Verify(keyId, apiKey[(dot + 1)..], client.SecretHash) ? "InvalidKey"
                : !client.IsActive ? "Disabled"
                : client.IsExpired(now) ? "Expired"
                : !client.IsIpAllowed(ip) ? "IpNotAllowed"
                : null;
            if (failReason == null)
            {
                // The bound user is the client's tenant's, in that tenant's database.
                using var tenant = services.GetRequiredService<ICurrentTenant>().Change(client!.TenantId);
                var users = services.GetRequiredService<IIdentityUserRepository>();
                var user = await users.FindAsync(client.BoundUserId);
                // Covers both a missing user and an inactive one.
                if (user is not { IsActive: true })
                {
                    failReason = "UserNotAllowed";
                }
                else
                {
                    // The last-used time is saved only on a successful sign-in.
                    client.MarkUsed(now);
                    await clients.UpdateAsync(client);
                    var claims = new List<Claim>
                    {
                        new(AbpClaimTypes.UserId, user.Id.ToString()),
                        new(AbpClaimTypes.UserName, user.UserName),
                        new(AbpClaimTypes.Email, user.Email),
                        new(AbpClaimTypes.ClientId, client.KeyId)
                    };
                    // Only a user that belongs to a tenant gets a tenant claim.
                    if (user.TenantId.HasValue)
                    {
                        claims.Add(new Claim(AbpClaimTypes.TenantId, user.TenantId.Value.ToString()));
                    }
                    claims.AddRange((await users.GetRoleNamesAsync(user.Id)).Select(r => new Claim(AbpClaimTypes.Role, r)));
                    principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
                }
            }
            // The unit of work completes on the failure paths as well; only the success path
            // changes data.
            await uow.CompleteAsync();
        }

        // The log row is written when the response starts, so it sees the final status code.
        // Elapsed time is taken at that moment and so includes the request's handling up to then.
        Response.OnStarting(() => WriteCallLogAsync(client, keyId, failReason, ip, Stopwatch.GetElapsedTime(started)));
        // Whenever principal is null, failReason has been set, which is what the ! relies on.
        return principal == null
            ? AuthenticateResult.Fail(failReason!)
            : AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName));
    }

    private async Task WriteCallLogAsync(ApiClient? client, string keyId, string? failReason, string? ip, TimeSpan elapsed)
    {
        var services = Context.RequestServices;
        var status = Response.StatusCode;
        using var uow = services.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true);
        // A call counts as a success only if it authenticated and its status is below 400.
        // Otherwise the reason is the auth failure, or, for example, "HTTP 404".
        await services.GetRequiredService<IRepository<ApiCallLog, Guid>>().InsertAsync(new ApiCallLog(
            services.GetRequiredService<IGuidGenerator>().Create(), client?.TenantId, keyId, client?.Name, Request.Method,
            Request.Path.ToString(), status, (long)elapsed.TotalMilliseconds, ip, failReason == null && status < 400,
            failReason ?? (status >= 400 ? "HTTP " + status : null)));
        await uow.CompleteAsync();
    }
}
