/*
 * Stand-in for ABP's Account module: sign-in with user name (or e-mail) and password in the
 * request's tenant. A sign-in writes an IdentitySecurityLog row, opens an IdentitySession and sets
 * the auth cookie; sign-out closes the session.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Controllers;

public class UserLoginInfo
{
    public string UserNameOrEmailAddress { get; set; } = null!;
    public string Password { get; set; } = null!;
}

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
    public string Description => Result.ToString();
}

[ApiController]
[Route("api/account")]
public class AccountController : ControllerBase
{
    public const string ClientId = "RenraTia_Web";

    private readonly IdentityUserManager _userManager;
    private readonly IIdentityUserRepository _userRepository;
    private readonly IRepository<IdentitySecurityLog, Guid> _securityLogRepository;
    private readonly IRepository<IdentitySession, Guid> _sessionRepository;
    private readonly ICurrentTenant _currentTenant;
    private readonly IGuidGenerator _guidGenerator;
    private readonly IClock _clock;
    private readonly IUnitOfWorkManager _unitOfWorkManager;

    public AccountController(IdentityUserManager userManager, IIdentityUserRepository userRepository,
        IRepository<IdentitySecurityLog, Guid> securityLogRepository, IRepository<IdentitySession, Guid> sessionRepository,
        ICurrentTenant currentTenant, IGuidGenerator guidGenerator, IClock clock, IUnitOfWorkManager unitOfWorkManager)
    {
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
        using var uow = _unitOfWorkManager.Begin(requiresNew: true, isTransactional: true);
        var normalized = login.UserNameOrEmailAddress.Trim().ToUpperInvariant();
        var user = await _userRepository.FindByNormalizedUserNameAsync(normalized)
                   ?? await _userRepository.FindByNormalizedEmailAsync(normalized);
        if (user == null)
        {
            await WriteSecurityLogAsync(IdentitySecurityLogActionConsts.LoginInvalidUserName, null, login.UserNameOrEmailAddress);
            await uow.CompleteAsync();
            return new AbpLoginResult { Result = LoginResultType.InvalidUserNameOrPassword };
        }
        if (await _userManager.IsLockedOutAsync(user))
        {
            await WriteSecurityLogAsync(IdentitySecurityLogActionConsts.LoginFailed, user.Id, user.UserName);
            await uow.CompleteAsync();
            return new AbpLoginResult { Result = LoginResultType.LockedOut };
        }
        if (!await _userManager.CheckPasswordAsync(user, login.Password))
        {
            await _userManager.AccessFailedAsync(user);
            await WriteSecurityLogAsync(IdentitySecurityLogActionConsts.LoginInvalidUserNameOrPassword, user.Id, user.UserName);
            await uow.CompleteAsync();
            return new AbpLoginResult { Result = LoginResultType.InvalidUserNameOrPassword };
        }
        if (!user.IsActive)
        {
            await WriteSecurityLogAsync(IdentitySecurityLogActionConsts.LoginFailed, user.Id, user.UserName);
            await uow.CompleteAsync();
            return new AbpLoginResult { Result = LoginResultType.NotAllowed };
        }
        await _userManager.ResetAccessFailedCountAsync(user);

        var sessionId = _guidGenerator.Create().ToString("N");
        await _sessionRepository.InsertAsync(new IdentitySession(_guidGenerator.Create(), sessionId, IdentitySessionDevices.Web,
            Request.Headers.UserAgent.ToString(), user.Id, user.TenantId, ClientId, HttpContext.Connection.RemoteIpAddress?.ToString(),
            _clock.Now, _clock.Now));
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
        await uow.CompleteAsync();

        await HttpContext.SignInAsync(RenraTiaHttpApiHostModule.AuthenticationScheme,
            new ClaimsPrincipal(new ClaimsIdentity(claims, RenraTiaHttpApiHostModule.AuthenticationScheme)));
        return new AbpLoginResult { Result = LoginResultType.Success };
    }

    [HttpPost("logout")]
    public async Task LogoutAsync()
    {
        var sessionId = User.FindFirst(AbpClaimTypes.SessionId)?.Value;
        if (sessionId != null)
        {
            using var uow = _unitOfWorkManager.Begin(requiresNew: true);
            await _sessionRepository.DeleteAsync(s => s.SessionId == sessionId);
            await WriteSecurityLogAsync(IdentitySecurityLogActionConsts.Logout,
                Guid.TryParse(User.FindFirst(AbpClaimTypes.UserId)?.Value, out var id) ? id : null, User.FindFirst(AbpClaimTypes.UserName)?.Value);
            await uow.CompleteAsync();
        }
        await HttpContext.SignOutAsync(RenraTiaHttpApiHostModule.AuthenticationScheme);
    }

    private async Task WriteSecurityLogAsync(string action, Guid? userId, string? userName)
    {
        await _securityLogRepository.InsertAsync(new IdentitySecurityLog(_guidGenerator.Create(), _currentTenant.Id, "RenraTia", "Identity",
            action, userId, userName, _currentTenant.Name, ClientId, HttpContext.TraceIdentifier,
            HttpContext.Connection.RemoteIpAddress?.ToString(), Request.Headers.UserAgent.ToString(), _clock.Now));
    }
}
