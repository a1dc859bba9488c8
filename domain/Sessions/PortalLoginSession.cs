/*
 * One sign-in attempt of a portal: a failed one is only logged; a successful one stays open until
 * sign-out or until it is closed at its last activity time (timeout).
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Sessions;

public class PortalLoginSession : BasicAggregateRoot<Guid>, IMultiTenant
{
    public const string SuccessResult = "Success";
    public const string FailedResult = "Failed";

    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid? UserId { get; protected set; }
    public virtual string? UserName { get; protected set; }
    public virtual string Portal { get; protected set; } = null!;
    /// <summary>"Success" or "Failed".</summary>
    public virtual string Result { get; protected set; } = null!;
    public virtual string? FailReason { get; protected set; }
    public virtual DateTime LoginTime { get; protected set; }
    public virtual DateTime? LogoutTime { get; protected set; }
    public virtual DateTime? LastActivityTime { get; protected set; }
    public virtual int? DurationSeconds { get; protected set; }
    /// <summary>"Logout" or "Timeout".</summary>
    public virtual string? CloseReason { get; protected set; }
    public virtual string? ClientIpAddress { get; protected set; }
    public virtual string? BrowserInfo { get; protected set; }

    protected PortalLoginSession()
    {
    }

    public PortalLoginSession(Guid id, Guid? tenantId, Guid? userId, string? userName, string portal, string result, string? failReason,
        DateTime loginTime, string? clientIpAddress, string? browserInfo) : base(id)
    {
        TenantId = tenantId;
        UserId = userId;
        UserName = userName;
        Portal = portal;
        Result = result;
        FailReason = failReason;
        LoginTime = loginTime;
        LastActivityTime = result == SuccessResult ? loginTime : null;
        ClientIpAddress = clientIpAddress;
        BrowserInfo = browserInfo;
    }

    /// <summary>Ends the session at its last activity time.</summary>
    public virtual void Close(DateTime lastActivity, string closeReason)
    {
        LastActivityTime = lastActivity;
        LogoutTime = lastActivity;
        DurationSeconds = (int)Math.Max((lastActivity - LoginTime).TotalSeconds, 0);
        CloseReason = closeReason;
    }
}
