/*
 * Stand-in for ABP's Account module: sign-in with user name (or e-mail) and password in the
 * request's tenant, plus the authenticator (or a recovery) code for users with two-factor sign-in.
 * A sign-in writes an IdentitySecurityLog row and a PortalLoginSession row (failed attempts too),
 * opens an IdentitySession, marks the session's Redis heartbeat and sets the auth cookie; sign-out
 * removes the session and closes its login record.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using RenraTia.Sessions;
using StackExchange.Redis;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace RenraTia.Controllers;

/// <summary>
/// Request body of the sign-in endpoint. UserNameOrEmailAddress is tried first as a user name and
/// then as an e-mail address.
/// </summary>
public class UserLoginInfo
{
    public string UserNameOrEmailAddress { get; set; } = null!;
    public string Password { get; set; } = null!;
    /// <summary>The authenticator code (or a recovery code) of a user with two-factor sign-in.</summary>
    public string? TwoFactorCode { get; set; }
}

/// <summary>
/// Values start at 1 and are stored in one byte. Their names also serve as the fail reason written
/// to the login record.
/// </summary>
public enum LoginResultType : byte
{
    Success = 1,
    InvalidUserNameOrPassword = 2,
    NotAllowed = 3,
    LockedOut = 4,
    RequiresTwoFactor = 5
}

public class AbpLoginResult
{
    public LoginResultType Result { get; set; }
    /// <summary>
    /// Gives the name of the result, for example "LockedOut" for value 4.
    /// </summary>
    public string Description => Result.ToString();
}

[ApiController]
[Route("api/account")]
public class AccountController : ControllerBase
{
    /// <summary>
    /// Written into the IdentitySession, the ClientId claim and every security log row this
    /// controller writes.
    /// </summary>
    public const string ClientId = "RenraTia_Web";
    /// <summary>The portal this sign-in serves (PortalLoginSession.Portal and the heartbeat keys).</summary>
    public const string Portal = "Web";
    /// <summary>A session counts as active while a request refreshed its heartbeat within this time.</summary>
    public static readonly TimeSpan HeartbeatTtl = TimeSpan.FromMinutes(15);

    private readonly IdentityUserManager _userManager;
    private readonly IIdentityUserRepository _userRepository;
    private readonly IRepository<IdentitySecurityLog, Guid> _securityLogRepository;
    private readonly IRepository<IdentitySession, Guid> _sessionRepository;
    private readonly ICurrentTenant _currentTenant;
    private readonly IGuidGenerator _guidGenerator;
    private readonly IClock _clock;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IRepository<PortalLoginSession, Guid> _loginSessionRepository;
    private readonly IConnectionMultiplexer _redis;

    public AccountController(IdentityUserManager userManager, IIdentityUserRepository userRepository,
        IRepository<IdentitySecurityLog, Guid> securityLogRepository, IRepository<IdentitySession, Guid> sessionRepository,
        ICurrentTenant currentTenant, IGuidGenerator guidGenerator, IClock clock, IUnitOfWorkManager unitOfWorkManager,
        IRepository<PortalLoginSession, Guid> loginSessionRepository, IConnectionMultiplexer redis)
    {
        _loginSessionRepository = loginSessionRepository;
        _redis = redis;
        _userManager = userManager;
        _userRepository = userRepository;
        _securityLogRepository = securityLogRepository;
        _sessionRepository = sessionRepository;
        _currentTenant = currentTenant;
        _guidGenerator = guidGenerator;
        _clock = clock;
        _unitOfWorkManager = unitOfWorkManager;
    }

    [HttpPost("login")]
    [AllowAnonymous]
    public async Task<AbpLoginResult> LoginAsync([FromBody] UserLoginInfo login)
    {
        // A new transactional unit of work, so each failure path commits its log rows through
        // FailAsync. If the method throws before a CompleteAsync, disposing the unit rolls its
        // rows back.
        using var uow = _unitOfWorkManager.Begin(requiresNew: true, isTransactional: true);
        // Trims the input and upper-cases it invariantly, so " alice " is looked up as "ALICE",
        // first as a user name and then as an e-mail address.
        var normalized = login.UserNameOrEmailAddress.Trim().ToUpperInvariant();
        var user = await _userRepository.FindByNormalizedUserNameAsync(normalized)
                   ?? await _userRepository.FindByNormalizedEmailAsync(normalized);
        // An unknown name returns the same result as a wrong password. The log and login record
        // then keep the name as typed, with no user id.
        if (user == null)
        {
            return await FailAsync(uow, IdentitySecurityLogActionConsts.LoginFailed, null, login.UserNameOrEmailAddress,
                LoginResultType.InvalidUserNameOrPassword);
        }
        // Lockout is checked before the password, so a locked user gets LockedOut even with the
        // right password, and the failed count does not rise.
        if (await _userManager.IsLockedOutAsync(user))
        {
            return await FailAsync(uow, IdentitySecurityLogActionConsts.LoginFailed, user, user.UserName, LoginResultType.LockedOut);
        }
        // A wrong password raises the user's failed-access count through Identity, which can lock
        // the account under its lockout options.
        if (!await _userManager.CheckPasswordAsync(user, login.Password))
        {
            await _userManager.AccessFailedAsync(user);
            return await FailAsync(uow, IdentitySecurityLogActionConsts.LoginFailed, user, user.UserName,
                LoginResultType.InvalidUserNameOrPassword);
        }
        // Only reached with a correct password, so NotAllowed is returned only to a caller who
        // knows the password.
        if (!user.IsActive)
        {
            return await FailAsync(uow, IdentitySecurityLogActionConsts.LoginFailed, user, user.UserName, LoginResultType.NotAllowed);
        }
        if (user.TwoFactorEnabled)
        {
            // With no code, the attempt is logged as LoginRequiresTwoFactor and committed. No
            // login record is written and the failed count stays as it is.
            if (string.IsNullOrWhiteSpace(login.TwoFactorCode))
            {
                await WriteSecurityLogAsync(IdentitySecurityLogActionConsts.LoginRequiresTwoFactor, user.Id, user.UserName);
                await uow.CompleteAsync();
                return new AbpLoginResult { Result = LoginResultType.RequiresTwoFactor };
            }
            // Spaces are removed, so "123 456" is checked as "123456". The code is tried as an
            // authenticator token first, then redeemed as a recovery code.
            var code = login.TwoFactorCode.Replace(" ", string.Empty);
            if (!await _userManager.VerifyTwoFactorTokenAsync(user, TokenOptions.DefaultAuthenticatorProvider, code)
                && !(await _userManager.RedeemTwoFactorRecoveryCodeAsync(user, code)).Succeeded)
            {
                await _userManager.AccessFailedAsync(user);
                return await FailAsync(uow, IdentitySecurityLogActionConsts.LoginFailed, user, user.UserName, LoginResultType.RequiresTwoFactor);
            }
        }
        // Resets the failed count only after every check has passed.
        await _userManager.ResetAccessFailedCountAsync(user);

        // The login record shares the session's id, so sign-out finds the record to close.
        var loginSessionId = _guidGenerator.Create();
        // The "N" form is 32 hex digits without hyphens. Guid.TryParse in LogoutAsync reads it
        // back into the login record's id.
        var sessionId = loginSessionId.ToString("N");
        await _sessionRepository.InsertAsync(new IdentitySession(_guidGenerator.Create(), sessionId, IdentitySessionDevices.Web,
            Request.Headers.UserAgent.ToString(), user.Id, user.TenantId, ClientId, HttpContext.Connection.RemoteIpAddress?.ToString(),
            _clock.Now, _clock.Now));
        await _loginSessionRepository.InsertAsync(NewLoginSession(loginSessionId, user, user.UserName, PortalLoginSession.SuccessResult, null));
        await WriteSecurityLogAsync(IdentitySecurityLogActionConsts.LoginSucceeded, user.Id, user.UserName);

        var claims = new List<Claim>
        {
            new(AbpClaimTypes.UserId, user.Id.ToString()),
            new(AbpClaimTypes.UserName, user.UserName),
            new(AbpClaimTypes.Email, user.Email),
            new(AbpClaimTypes.SessionId, sessionId),
            new(AbpClaimTypes.ClientId, ClientId)
        };
        if (user.Name != null)
        {
            claims.Add(new Claim(AbpClaimTypes.Name, user.Name));
        }
        if (user.TenantId.HasValue)
        {
            claims.Add(new Claim(AbpClaimTypes.TenantId, user.TenantId.Value.ToString()));
        }
        claims.AddRange((await _userRepository.GetRoleNamesAsync(user.Id)).Select(r => new Claim(AbpClaimTypes.Role, r)));
        // Commits the session, login record and log before SignInAsync, so the cookie is issued
        // only after the rows are saved.
        await uow.CompleteAsync();

        await HttpContext.SignInAsync(RenraTiaHttpApiHostModule.AuthenticationScheme,
            new ClaimsPrincipal(new ClaimsIdentity(claims, RenraTiaHttpApiHostModule.AuthenticationScheme)));
        TouchHeartbeat(_redis, user.Id);
        return new AbpLoginResult { Result = LoginResultType.Success };
    }

    [HttpPost("logout")]
    public async Task LogoutAsync()
    {
        // Without a session claim, the method only clears the cookie.
        var sessionId = User.FindFirst(AbpClaimTypes.SessionId)?.Value;
        if (sessionId != null)
        {
            using var uow = _unitOfWorkManager.Begin(requiresNew: true);
            await _sessionRepository.DeleteAsync(s => s.SessionId == sessionId);
            var loginSession = Guid.TryParse(sessionId, out var loginSessionId) ? await _loginSessionRepository.FindAsync(loginSessionId) : null;
            // Only a record that is still open is closed, so a second logout leaves the first
            // logout time in place.
            if (loginSession is { LogoutTime: null })
            {
                loginSession.Close(_clock.Now, "Logout");
                await _loginSessionRepository.UpdateAsync(loginSession);
                // Deleting the active key makes the user inactive at once. The last-activity key
                // is kept.
                if (loginSession.UserId.HasValue && _redis.IsConnected)
                {
                    await _redis.GetDatabase().KeyDeleteAsync(LoginSessionActivityProbe.BuildActiveKey(Portal, loginSession.UserId.Value));
                }
            }
            await WriteSecurityLogAsync(IdentitySecurityLogActionConsts.Logout,
                Guid.TryParse(User.FindFirst(AbpClaimTypes.UserId)?.Value, out var id) ? id : null, User.FindFirst(AbpClaimTypes.UserName)?.Value);
            await uow.CompleteAsync();
        }
        // Runs on every path, so the cookie is cleared even when no session claim was found.
        await HttpContext.SignOutAsync(RenraTiaHttpApiHostModule.AuthenticationScheme);
    }

    /// <summary>Marks the user's session of this portal as alive, in the keys LoginSessionActivityProbe reads.</summary>
    public static void TouchHeartbeat(IConnectionMultiplexer redis, Guid userId)
    {
        // When Redis is not connected, the heartbeat is skipped. The writes are fire-and-forget,
        // so the caller never waits for them.
        if (!redis.IsConnected)
        {
            return;
        }
        var database = redis.GetDatabase();
        // The active key lapses 15 minutes after the last touch unless a request refreshes it. The
        // last-activity key holds the UTC time in round-trip "O" format for 30 days.
        database.StringSet(LoginSessionActivityProbe.BuildActiveKey(Portal, userId), "1", HeartbeatTtl, flags: CommandFlags.FireAndForget);
        database.StringSet(LoginSessionActivityProbe.BuildLastActivityKey(Portal, userId), DateTime.UtcNow.ToString("O"), TimeSpan.FromDays(30),
            flags: CommandFlags.FireAndForget);
    }

    /// <summary>
    /// Writes the security log and a failed login record under a fresh id that no session shares,
    /// commits the unit, and returns the given result.
    /// </summary>
    private async Task<AbpLoginResult> FailAsync(IUnitOfWork uow, string action, IdentityUser? user, string userName, LoginResultType result)
    {
        await WriteSecurityLogAsync(action, user?.Id, userName);
        await _loginSessionRepository.InsertAsync(NewLoginSession(_guidGenerator.Create(), user, userName, PortalLoginSession.FailedResult, result.ToString()));
        await uow.CompleteAsync();
        return new AbpLoginResult { Result = result };
    }

    /// <summary>
    /// The tenant comes from the user when one was found, and otherwise from the request's current
    /// tenant.
    /// </summary>
    private PortalLoginSession NewLoginSession(Guid id, IdentityUser? user, string userName, string result, string? failReason)
        => new(id, user?.TenantId ?? _currentTenant.Id, user?.Id, userName, Portal, result, failReason, _clock.Now,
            HttpContext.Connection.RemoteIpAddress?.ToString(), Request.Headers.UserAgent.ToString());

    /// <summary>
    /// Each row records the request's TraceIdentifier, IP address and user agent along with the
    /// current tenant's id and name.
    /// </summary>
    private async Task WriteSecurityLogAsync(string action, Guid? userId, string? userName)
    {
        await _securityLogRepository.InsertAsync(new IdentitySecurityLog(_guidGenerator.Create(), _currentTenant.Id, "RenraTia", "Identity",
            action, userId, userName, _currentTenant.Name, ClientId, HttpContext.TraceIdentifier,
            HttpContext.Connection.RemoteIpAddress?.ToString(), Request.Headers.UserAgent.ToString(), _clock.Now));
    }
}
