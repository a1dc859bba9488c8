/*
 * Stand-in for Volo.Abp.Identity.Domain (entities): users with their roles, organization units and
 * tokens, roles, organization units, security logs and sessions.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Identity
{
    public class IdentityUser : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual string UserName { get; protected internal set; } = null!;
        public virtual string NormalizedUserName { get; protected internal set; } = null!;
        public virtual string? Name { get; set; }
        public virtual string? Surname { get; set; }
        public virtual string Email { get; protected internal set; } = null!;
        public virtual string NormalizedEmail { get; protected internal set; } = null!;
        public virtual bool EmailConfirmed { get; protected internal set; }
        public virtual string? PasswordHash { get; protected internal set; }
        public virtual string SecurityStamp { get; protected internal set; } = Guid.NewGuid().ToString("N");
        public virtual bool IsExternal { get; set; }
        public virtual string? PhoneNumber { get; protected internal set; }
        public virtual bool PhoneNumberConfirmed { get; protected internal set; }
        public virtual bool IsActive { get; protected internal set; } = true;
        public virtual bool TwoFactorEnabled { get; protected internal set; }
        public virtual DateTimeOffset? LockoutEnd { get; protected internal set; }
        public virtual bool LockoutEnabled { get; protected internal set; } = true;
        public virtual int AccessFailedCount { get; protected internal set; }
        public virtual DateTimeOffset? LastPasswordChangeTime { get; protected internal set; }
        public virtual ICollection<IdentityUserRole> Roles { get; protected set; } = new List<IdentityUserRole>();
        public virtual ICollection<IdentityUserOrganizationUnit> OrganizationUnits { get; protected set; } = new List<IdentityUserOrganizationUnit>();
        public virtual ICollection<IdentityUserToken> Tokens { get; protected set; } = new List<IdentityUserToken>();

        protected IdentityUser() { }

        /// <summary>
        /// ABP's constructor rejects a null user name or email with an argument exception. Here a
        /// null value fails with a NullReferenceException from ToUpperInvariant.
        /// </summary>
        public IdentityUser(Guid id, string userName, string email, Guid? tenantId = null) : base(id)
        {
            TenantId = tenantId;
            UserName = userName;
            NormalizedUserName = userName.ToUpperInvariant();
            Email = email;
            NormalizedEmail = email.ToUpperInvariant();
        }

        public virtual void SetIsActive(bool isActive) => IsActive = isActive;
        public virtual void SetEmailConfirmed(bool confirmed) => EmailConfirmed = confirmed;

        public virtual void SetPhoneNumber(string? phoneNumber, bool confirmed)
        {
            PhoneNumber = phoneNumber;
            PhoneNumberConfirmed = !string.IsNullOrWhiteSpace(phoneNumber) && confirmed;
        }

        public virtual void AddRole(Guid roleId)
        {
            if (!IsInRole(roleId))
            {
                Roles.Add(new IdentityUserRole(Id, roleId, TenantId));
            }
        }

        public virtual void RemoveRole(Guid roleId)
        {
            foreach (var role in Roles.Where(r => r.RoleId == roleId).ToList())
            {
                Roles.Remove(role);
            }
        }

        public virtual bool IsInRole(Guid roleId) => Roles.Any(r => r.RoleId == roleId);

        public virtual void AddOrganizationUnit(Guid organizationUnitId)
        {
            if (!IsInOrganizationUnit(organizationUnitId))
            {
                OrganizationUnits.Add(new IdentityUserOrganizationUnit(Id, organizationUnitId, TenantId));
            }
        }

        public virtual void RemoveOrganizationUnit(Guid organizationUnitId)
        {
            foreach (var ou in OrganizationUnits.Where(o => o.OrganizationUnitId == organizationUnitId).ToList())
            {
                OrganizationUnits.Remove(ou);
            }
        }

        public virtual bool IsInOrganizationUnit(Guid organizationUnitId) => OrganizationUnits.Any(o => o.OrganizationUnitId == organizationUnitId);

        public virtual IdentityUserToken? FindToken(string loginProvider, string name)
            => Tokens.FirstOrDefault(t => t.LoginProvider == loginProvider && t.Name == name);

        public virtual void SetToken(string loginProvider, string name, string? value)
        {
            var token = FindToken(loginProvider, name);
            if (token == null)
            {
                Tokens.Add(new IdentityUserToken(Id, loginProvider, name, value, TenantId));
            }
            else
            {
                token.Value = value;
            }
        }

        public virtual void RemoveToken(string loginProvider, string name)
        {
            var token = FindToken(loginProvider, name);
            if (token != null)
            {
                Tokens.Remove(token);
            }
        }
    }

    public class IdentityUserRole : Entity, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid UserId { get; protected set; }
        public virtual Guid RoleId { get; protected set; }

        protected IdentityUserRole() { }

        public IdentityUserRole(Guid userId, Guid roleId, Guid? tenantId)
        {
            UserId = userId;
            RoleId = roleId;
            TenantId = tenantId;
        }

        public override object?[] GetKeys() => [UserId, RoleId];
    }

    /// <summary>
    /// In ABP a membership has no Id of its own and is identified by UserId and OrganizationUnitId.
    /// This stub instead gives each membership a new Guid Id in its constructor, so GetKeys returns
    /// that Id rather than the pair.
    /// </summary>
    public class IdentityUserOrganizationUnit : CreationAuditedEntity<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid UserId { get; protected set; }
        public virtual Guid OrganizationUnitId { get; protected set; }

        protected IdentityUserOrganizationUnit() { }

        public IdentityUserOrganizationUnit(Guid userId, Guid organizationUnitId, Guid? tenantId) : base(Guid.NewGuid())
        {
            UserId = userId;
            OrganizationUnitId = organizationUnitId;
            TenantId = tenantId;
        }
    }

    public class IdentityUserToken : Entity, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid UserId { get; protected set; }
        public virtual string LoginProvider { get; protected set; } = null!;
        public virtual string Name { get; protected set; } = null!;
        public virtual string? Value { get; set; }

        protected IdentityUserToken() { }

        public IdentityUserToken(Guid userId, string loginProvider, string name, string? value, Guid? tenantId)
        {
            UserId = userId;
            LoginProvider = loginProvider;
            Name = name;
            Value = value;
            TenantId = tenantId;
        }

        public override object?[] GetKeys() => [UserId, LoginProvider, Name];
    }

    public class IdentityRole : AggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual string Name { get; protected internal set; } = null!;
        public virtual string NormalizedName { get; protected internal set; } = null!;
        public virtual bool IsDefault { get; set; }
        public virtual bool IsStatic { get; set; }
        public virtual bool IsPublic { get; set; }

        protected IdentityRole() { }

        /// <summary>
        /// ABP's constructor rejects a null or white-space name. This stub accepts any value, and a
        /// null name fails only at ToUpperInvariant.
        /// </summary>
        public IdentityRole(Guid id, string name, Guid? tenantId = null) : base(id)
        {
            Name = name;
            NormalizedName = name.ToUpperInvariant();
            TenantId = tenantId;
        }

        /// <summary>
        /// ABP's ChangeName rejects a null or white-space name. This stub only overwrites Name and
        /// NormalizedName.
        /// </summary>
        public virtual void ChangeName(string name)
        {
            Name = name;
            NormalizedName = name.ToUpperInvariant();
        }
    }

    public class OrganizationUnit : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public const int CodeUnitLength = 5;

        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid? ParentId { get; internal set; }
        public virtual string Code { get; internal set; } = null!;
        public virtual string DisplayName { get; set; } = null!;

        protected OrganizationUnit() { }

        public OrganizationUnit(Guid id, string displayName, Guid? parentId = null, Guid? tenantId = null) : base(id)
        {
            DisplayName = displayName;
            ParentId = parentId;
            TenantId = tenantId;
        }

        public static string CreateCode(params int[] numbers) => string.Join(".", numbers.Select(n => n.ToString(new string('0', CodeUnitLength))));

        public static string AppendCode(string? parentCode, string childCode) => string.IsNullOrEmpty(parentCode) ? childCode : parentCode + "." + childCode;

        public static string CalculateNextCode(string code)
        {
            var parentCode = code.Contains('.') ? code[..code.LastIndexOf('.')] : null;
            var last = code.Contains('.') ? code[(code.LastIndexOf('.') + 1)..] : code;
            return AppendCode(parentCode, CreateCode(int.Parse(last) + 1));
        }
    }

    public class IdentitySecurityLog : AggregateRoot<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; protected set; }
        public string? ApplicationName { get; protected set; }
        public string? Identity { get; protected set; }
        public string? Action { get; protected set; }
        public Guid? UserId { get; protected set; }
        public string? UserName { get; protected set; }
        public string? TenantName { get; protected set; }
        public string? ClientId { get; protected set; }
        public string? CorrelationId { get; protected set; }
        public string? ClientIpAddress { get; protected set; }
        public string? BrowserInfo { get; protected set; }
        public DateTime CreationTime { get; protected set; }

        protected IdentitySecurityLog() { }

        public IdentitySecurityLog(Guid id, Guid? tenantId, string? applicationName, string? identity, string? action, Guid? userId,
            string? userName, string? tenantName, string? clientId, string? correlationId, string? clientIpAddress, string? browserInfo, DateTime creationTime)
            : base(id)
        {
            TenantId = tenantId;
            ApplicationName = applicationName;
            Identity = identity;
            Action = action;
            UserId = userId;
            UserName = userName;
            TenantName = tenantName;
            ClientId = clientId;
            CorrelationId = correlationId;
            ClientIpAddress = clientIpAddress;
            BrowserInfo = browserInfo;
            CreationTime = creationTime;
        }
    }

    public static class IdentitySecurityLogActionConsts
    {
        public const string LoginSucceeded = "LoginSucceeded";
        public const string LoginFailed = "LoginFailed";
        public const string LoginRequiresTwoFactor = "LoginRequiresTwoFactor";
        public const string Logout = "Logout";
    }

    public class IdentitySession : BasicAggregateRoot<Guid>, IMultiTenant
    {
        public virtual string SessionId { get; protected set; } = null!;
        public virtual string Device { get; protected set; } = null!;
        public virtual string? DeviceInfo { get; protected set; }
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid UserId { get; protected set; }
        public virtual string? ClientId { get; set; }
        public virtual string? IpAddresses { get; protected set; }
        public virtual DateTime SignedIn { get; protected set; }
        public virtual DateTime? LastAccessed { get; protected set; }

        protected IdentitySession() { }

        public IdentitySession(Guid id, string sessionId, string device, string? deviceInfo, Guid userId, Guid? tenantId,
            string? clientId, string? ipAddresses, DateTime signedIn, DateTime? lastAccessed = null) : base(id)
        {
            SessionId = sessionId;
            Device = device;
            DeviceInfo = deviceInfo;
            UserId = userId;
            TenantId = tenantId;
            ClientId = clientId;
            IpAddresses = ipAddresses;
            SignedIn = signedIn;
            LastAccessed = lastAccessed;
        }

        public virtual void UpdateLastAccessedTime(DateTime? lastAccessed) => LastAccessed = lastAccessed;
    }

    public static class IdentitySessionDevices
    {
        public const string Web = "Web";
        public const string Mobile = "Mobile";
        public const string OAuth = "OAuth";
    }
}
