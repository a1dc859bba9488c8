/*
 * Stand-in for Volo.Abp.MultiTenancy, Volo.Abp.Security.Claims, Volo.Abp.Users, Volo.Abp.Timing and
 * Volo.Abp.Guids: the ambient tenant and principal, the current user read from claims, the clock and
 * the GUID generator.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }

    [Flags]
    public enum MultiTenancySides : byte
    {
        Tenant = 1,
        Host = 2,
        Both = Tenant | Host
    }

    /// <summary>On a DbContext: its connection string is the host's whatever the current tenant (the tenant filter still applies).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class IgnoreMultiTenancyAttribute : Attribute { }

    public class BasicTenantInfo
    {
        public Guid? TenantId { get; }
        public string? Name { get; }

        public BasicTenantInfo(Guid? tenantId, string? name = null)
        {
            TenantId = tenantId;
            Name = name;
        }
    }

    public interface ICurrentTenant
    {
        bool IsAvailable { get; }
        Guid? Id { get; }
        string? Name { get; }
        IDisposable Change(Guid? id, string? name = null);
    }

    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        private static readonly AsyncLocal<BasicTenantInfo?> Current = new();

        public bool IsAvailable => Id.HasValue;
        public Guid? Id => Current.Value?.TenantId;
        public string? Name => Current.Value?.Name;

        public IDisposable Change(Guid? id, string? name = null)
        {
            var parent = Current.Value;
            Current.Value = new BasicTenantInfo(id, name);
            return new DisposeAction(() => Current.Value = parent);
        }
    }

    public static class CurrentTenantExtensions
    {
        public static Guid GetId(this ICurrentTenant currentTenant)
            => currentTenant.Id ?? throw new AbpException("Current tenant id is not available.");

        public static MultiTenancySides GetMultiTenancySide(this ICurrentTenant currentTenant)
            => currentTenant.Id.HasValue ? MultiTenancySides.Tenant : MultiTenancySides.Host;
    }

    [Serializable]
    public class TenantConfiguration
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = null!;
        public string? NormalizedName { get; set; }
        public ConnectionStrings? ConnectionStrings { get; set; }
        public bool IsActive { get; set; } = true;

        public TenantConfiguration() { ConnectionStrings = new ConnectionStrings(); }

        public TenantConfiguration(Guid id, string name) : this()
        {
            Id = id;
            Name = name;
        }
    }

    public interface ITenantStore
    {
        Task<TenantConfiguration?> FindAsync(string normalizedName);
        Task<TenantConfiguration?> FindAsync(Guid id);
        Task<IReadOnlyList<TenantConfiguration>> GetListAsync(bool includeDetails = false);
    }
}

namespace Volo.Abp.Security.Claims
{
    public static class AbpClaimTypes
    {
        public static string UserName { get; set; } = ClaimTypes.Name;
        public static string Name { get; set; } = ClaimTypes.GivenName;
        public static string SurName { get; set; } = ClaimTypes.Surname;
        public static string UserId { get; set; } = ClaimTypes.NameIdentifier;
        public static string Role { get; set; } = ClaimTypes.Role;
        public static string Email { get; set; } = ClaimTypes.Email;
        public static string TenantId { get; set; } = "tenantid";
        public static string SessionId { get; set; } = "session_id";
        public static string ClientId { get; set; } = "client_id";
    }

    public interface ICurrentPrincipalAccessor
    {
        ClaimsPrincipal? Principal { get; }
        IDisposable Change(ClaimsPrincipal principal);
    }

    /// <summary>A principal set through Change wins; otherwise the HTTP request's user, if any.</summary>
    public class CurrentPrincipalAccessor : ICurrentPrincipalAccessor, ISingletonDependency
    {
        private static readonly AsyncLocal<ClaimsPrincipal?> Current = new();
        private readonly IHttpContextAccessor? _httpContextAccessor;

        public CurrentPrincipalAccessor(IServiceProvider serviceProvider)
        {
            _httpContextAccessor = serviceProvider.GetService(typeof(IHttpContextAccessor)) as IHttpContextAccessor;
        }

        public ClaimsPrincipal? Principal => Current.Value ?? _httpContextAccessor?.HttpContext?.User;

        public IDisposable Change(ClaimsPrincipal principal)
        {
            var parent = Current.Value;
            Current.Value = principal;
            return new DisposeAction(() => Current.Value = parent);
        }
    }

    public static class CurrentPrincipalAccessorExtensions
    {
        public static IDisposable Change(this ICurrentPrincipalAccessor accessor, IEnumerable<Claim> claims)
            => accessor.Change(new ClaimsPrincipal(new ClaimsIdentity(claims, "StandIn")));
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        bool IsAuthenticated { get; }
        Guid? Id { get; }
        string? UserName { get; }
        string? Name { get; }
        string? SurName { get; }
        string? Email { get; }
        Guid? TenantId { get; }
        string[] Roles { get; }
        Claim? FindClaim(string claimType);
        Claim[] FindClaims(string claimType);
        Claim[] GetAllClaims();
        bool IsInRole(string roleName);
    }

    public class CurrentUser : ICurrentUser, ITransientDependency
    {
        private readonly ICurrentPrincipalAccessor _principalAccessor;

        public CurrentUser(ICurrentPrincipalAccessor principalAccessor)
        {
            _principalAccessor = principalAccessor;
        }

        public bool IsAuthenticated => Id.HasValue;
        public Guid? Id => Guid.TryParse(FindClaim(AbpClaimTypes.UserId)?.Value, out var id) ? id : null;
        public string? UserName => FindClaim(AbpClaimTypes.UserName)?.Value;
        public string? Name => FindClaim(AbpClaimTypes.Name)?.Value;
        public string? SurName => FindClaim(AbpClaimTypes.SurName)?.Value;
        public string? Email => FindClaim(AbpClaimTypes.Email)?.Value;
        public Guid? TenantId => Guid.TryParse(FindClaim(AbpClaimTypes.TenantId)?.Value, out var id) ? id : null;
        public string[] Roles => FindClaims(AbpClaimTypes.Role).Select(c => c.Value).Distinct().ToArray();

        public Claim? FindClaim(string claimType) => _principalAccessor.Principal?.Claims.FirstOrDefault(c => c.Type == claimType);
        public Claim[] FindClaims(string claimType) => _principalAccessor.Principal?.Claims.Where(c => c.Type == claimType).ToArray() ?? [];
        public Claim[] GetAllClaims() => _principalAccessor.Principal?.Claims.ToArray() ?? [];
        public bool IsInRole(string roleName) => Roles.Contains(roleName);
    }

    public static class CurrentUserExtensions
    {
        public static Guid GetId(this ICurrentUser currentUser)
            => currentUser.Id ?? throw new AbpException("Current user id is not available.");

        public static string? FindClaimValue(this ICurrentUser currentUser, string claimType)
            => currentUser.FindClaim(claimType)?.Value;

        public static string? FindSessionId(this ICurrentUser currentUser)
            => currentUser.FindClaimValue(AbpClaimTypes.SessionId);
    }
}

namespace Volo.Abp.Timing
{
    public interface IClock
    {
        DateTime Now { get; }
        DateTimeKind Kind { get; }
        bool SupportsMultipleTimezone { get; }
        DateTime Normalize(DateTime dateTime);
    }

    /// <summary>Local time, as ABP's default (unspecified kind) clock gives.</summary>
    public class Clock : IClock, ISingletonDependency
    {
        public DateTime Now => DateTime.Now;
        public DateTimeKind Kind => DateTimeKind.Unspecified;
        public bool SupportsMultipleTimezone => false;
        public DateTime Normalize(DateTime dateTime) => dateTime;
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    /// <summary>Time-ordered GUIDs (version 7), so keys sort by creation.</summary>
    public class SequentialGuidGenerator : IGuidGenerator, ISingletonDependency
    {
        /// <summary>
        /// This stub ignores ABP's sequential-GUID type option and always makes version 7 GUIDs,
        /// which lead with their timestamp. They sort by creation where a database compares GUIDs
        /// from the first byte, but not on SQL Server, which compares the last bytes first.
        /// </summary>
        public Guid Create() => Guid.CreateVersion7();
    }
}
