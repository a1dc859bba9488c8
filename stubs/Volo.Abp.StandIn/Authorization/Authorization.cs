/*
 * Stand-in for Volo.Abp.Authorization and Volo.Abp.PermissionManagement: permission definitions,
 * grants stored in AbpPermissionGrants (R = role name, U = user id), the permission checker, the
 * ASP.NET Core policy provider that turns a permission name into a policy, and IsGrantedAsync /
 * CheckAsync on IAuthorizationService.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ExceptionHandling;
using Volo.Abp.Localization;
using Volo.Abp.Logging;
using Volo.Abp.MultiTenancy;
using Volo.Abp.PermissionManagement;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException : AbpException, IHasLogLevel, IHasErrorCode
    {
        public LogLevel LogLevel { get; set; } = LogLevel.Warning;
        public string? Code { get; }

        public AbpAuthorizationException(string? message = null, string? code = null, Exception? innerException = null)
            : base(message ?? "Authorization failed! Given policy has not granted.", innerException)
        {
            Code = code;
        }
    }

    public interface IAbpAuthorizationService : IAuthorizationService
    {
        ClaimsPrincipal CurrentPrincipal { get; }
    }

    public class AbpAuthorizationService : DefaultAuthorizationService, IAbpAuthorizationService
    {
        private readonly ICurrentPrincipalAccessor _principalAccessor;

        public AbpAuthorizationService(IAuthorizationPolicyProvider policyProvider, IAuthorizationHandlerProvider handlers,
            ILogger<DefaultAuthorizationService> logger, IAuthorizationHandlerContextFactory contextFactory,
            IAuthorizationEvaluator evaluator, IOptions<AuthorizationOptions> options, ICurrentPrincipalAccessor principalAccessor)
            : base(policyProvider, handlers, logger, contextFactory, evaluator, options)
        {
            _principalAccessor = principalAccessor;
        }

        public ClaimsPrincipal CurrentPrincipal => _principalAccessor.Principal ?? new ClaimsPrincipal(new ClaimsIdentity());
    }

    public class PermissionRequirement : IAuthorizationRequirement
    {
        public string PermissionName { get; }
        public PermissionRequirement(string permissionName) { PermissionName = permissionName; }
    }

    public class PermissionRequirementHandler : AuthorizationHandler<PermissionRequirement>
    {
        private readonly IPermissionChecker _permissionChecker;

        public PermissionRequirementHandler(IPermissionChecker permissionChecker)
        {
            _permissionChecker = permissionChecker;
        }

        protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
        {
            if (await _permissionChecker.IsGrantedAsync(context.User, requirement.PermissionName))
            {
                context.Succeed(requirement);
            }
        }
    }

    /// <summary>Every defined permission name is also a policy name.</summary>
    public class AbpAuthorizationPolicyProvider : DefaultAuthorizationPolicyProvider
    {
        public AbpAuthorizationPolicyProvider(IOptions<AuthorizationOptions> options) : base(options) { }

        /// <summary>
        /// Any name gets a permission policy here, even one that no provider defined, and that
        /// policy then fails because the checker finds no definition; ABP returns null for an
        /// unknown name, so ASP.NET Core throws because it finds no policy.
        /// </summary>
        public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
        {
            return await base.GetPolicyAsync(policyName)
                   ?? new AuthorizationPolicyBuilder(Array.Empty<string>()).AddRequirements(new PermissionRequirement(policyName)).Build();
        }
    }
}

namespace Microsoft.AspNetCore.Authorization
{
    public static class AbpAuthorizationServiceExtensions
    {
        private static ClaimsPrincipal Principal(IAuthorizationService service)
            => (service as Volo.Abp.Authorization.IAbpAuthorizationService)?.CurrentPrincipal ?? new ClaimsPrincipal(new ClaimsIdentity());

        public static Task<AuthorizationResult> AuthorizeAsync(this IAuthorizationService service, string policyName)
            => service.AuthorizeAsync(Principal(service), policyName);

        public static async Task<bool> IsGrantedAsync(this IAuthorizationService service, string policyName)
            => (await service.AuthorizeAsync(Principal(service), policyName)).Succeeded;

        public static async Task CheckAsync(this IAuthorizationService service, string policyName)
        {
            if (!await service.IsGrantedAsync(policyName))
            {
                throw new Volo.Abp.Authorization.AbpAuthorizationException("Authorization failed! Given policy has not granted: " + policyName);
            }
        }
    }
}

namespace Volo.Abp.Authorization.Permissions
{
    public class PermissionDefinition
    {
        private readonly List<PermissionDefinition> _children = [];

        public string Name { get; }
        public ILocalizableString? DisplayName { get; set; }
        public PermissionDefinition? Parent { get; private set; }
        public IReadOnlyList<PermissionDefinition> Children => _children;
        public MultiTenancySides MultiTenancySide { get; set; }
        public bool IsEnabled { get; set; }

        public PermissionDefinition(string name, ILocalizableString? displayName = null, MultiTenancySides multiTenancySide = MultiTenancySides.Both, bool isEnabled = true)
        {
            Name = name;
            DisplayName = displayName;
            MultiTenancySide = multiTenancySide;
            IsEnabled = isEnabled;
        }

        public PermissionDefinition AddChild(string name, ILocalizableString? displayName = null, MultiTenancySides multiTenancySide = MultiTenancySides.Both, bool isEnabled = true)
        {
            var child = new PermissionDefinition(name, displayName, multiTenancySide, isEnabled) { Parent = this };
            _children.Add(child);
            return child;
        }
    }

    public class PermissionGroupDefinition
    {
        private readonly List<PermissionDefinition> _permissions = [];

        public string Name { get; }
        public ILocalizableString? DisplayName { get; set; }
        public MultiTenancySides MultiTenancySide { get; set; }
        public IReadOnlyList<PermissionDefinition> Permissions => _permissions;

        public PermissionGroupDefinition(string name, ILocalizableString? displayName = null, MultiTenancySides multiTenancySide = MultiTenancySides.Both)
        {
            Name = name;
            DisplayName = displayName;
            MultiTenancySide = multiTenancySide;
        }

        public PermissionDefinition AddPermission(string name, ILocalizableString? displayName = null, MultiTenancySides multiTenancySide = MultiTenancySides.Both, bool isEnabled = true)
        {
            var permission = new PermissionDefinition(name, displayName, multiTenancySide, isEnabled);
            _permissions.Add(permission);
            return permission;
        }

        public List<PermissionDefinition> GetPermissionsWithChildren()
        {
            var result = new List<PermissionDefinition>();
            void Add(PermissionDefinition p)
            {
                result.Add(p);
                foreach (var child in p.Children)
                {
                    Add(child);
                }
            }
            foreach (var permission in _permissions)
            {
                Add(permission);
            }
            return result;
        }
    }

    public interface IPermissionDefinitionContext
    {
        PermissionGroupDefinition AddGroup(string name, ILocalizableString? displayName = null, MultiTenancySides multiTenancySide = MultiTenancySides.Both);
        PermissionGroupDefinition GetGroup(string name);
        PermissionGroupDefinition? GetGroupOrNull(string name);
        PermissionDefinition? GetPermissionOrNull(string name);
    }

    public interface IPermissionDefinitionProvider
    {
        void Define(IPermissionDefinitionContext context);
    }

    public abstract class PermissionDefinitionProvider : IPermissionDefinitionProvider, ITransientDependency
    {
        public abstract void Define(IPermissionDefinitionContext context);
    }

    public interface IPermissionDefinitionManager
    {
        Task<PermissionDefinition?> GetOrNullAsync(string name);
        Task<IReadOnlyList<PermissionDefinition>> GetPermissionsAsync();
        Task<IReadOnlyList<PermissionGroupDefinition>> GetGroupsAsync();
    }

    public class PermissionDefinitionManager : IPermissionDefinitionManager, IPermissionDefinitionContext, ISingletonDependency
    {
        private readonly IServiceProvider _serviceProvider;
        private Dictionary<string, PermissionGroupDefinition>? _groups;

        public PermissionDefinitionManager(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        private Dictionary<string, PermissionGroupDefinition> Groups
        {
            get
            {
                if (_groups == null)
                {
                    _groups = new Dictionary<string, PermissionGroupDefinition>();
                    foreach (var provider in _serviceProvider.GetServices<IPermissionDefinitionProvider>())
                    {
                        provider.Define(this);
                    }
                }
                return _groups;
            }
        }

        public PermissionGroupDefinition AddGroup(string name, ILocalizableString? displayName = null, MultiTenancySides multiTenancySide = MultiTenancySides.Both)
        {
            if (_groups!.ContainsKey(name))
            {
                throw new AbpException($"There is already an existing permission group with name: {name}");
            }
            return _groups[name] = new PermissionGroupDefinition(name, displayName, multiTenancySide);
        }

        public PermissionGroupDefinition GetGroup(string name) => GetGroupOrNull(name) ?? throw new AbpException("Could not find a permission definition group with the given name: " + name);
        public PermissionGroupDefinition? GetGroupOrNull(string name) => Groups.GetOrDefault(name);
        /// <summary>
        /// Duplicate names are not rejected, and the first match in group and tree order wins,
        /// whereas ABP throws when two permissions share a name.
        /// </summary>
        public PermissionDefinition? GetPermissionOrNull(string name) => Groups.Values.SelectMany(g => g.GetPermissionsWithChildren()).FirstOrDefault(p => p.Name == name);

        public Task<PermissionDefinition?> GetOrNullAsync(string name) => Task.FromResult(GetPermissionOrNull(name));
        public Task<IReadOnlyList<PermissionDefinition>> GetPermissionsAsync()
            => Task.FromResult<IReadOnlyList<PermissionDefinition>>(Groups.Values.SelectMany(g => g.GetPermissionsWithChildren()).ToList());
        public Task<IReadOnlyList<PermissionGroupDefinition>> GetGroupsAsync()
            => Task.FromResult<IReadOnlyList<PermissionGroupDefinition>>(Groups.Values.ToList());
    }

    public interface IPermissionChecker
    {
        Task<bool> IsGrantedAsync(string name);
        Task<bool> IsGrantedAsync(ClaimsPrincipal? claimsPrincipal, string name);
    }

    /// <summary>Granted when the user, or one of the user's roles, holds a grant in the user's tenant.</summary>
    public class PermissionChecker : IPermissionChecker, ITransientDependency
    {
        private readonly ICurrentPrincipalAccessor _principalAccessor;
        private readonly IPermissionDefinitionManager _definitions;
        private readonly IRepository<PermissionGrant, Guid> _grants;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly ICurrentTenant _currentTenant;

        public PermissionChecker(ICurrentPrincipalAccessor principalAccessor, IPermissionDefinitionManager definitions,
            IRepository<PermissionGrant, Guid> grants, IUnitOfWorkManager unitOfWorkManager, ICurrentTenant currentTenant)
        {
            _principalAccessor = principalAccessor;
            _definitions = definitions;
            _grants = grants;
            _unitOfWorkManager = unitOfWorkManager;
            _currentTenant = currentTenant;
        }

        public Task<bool> IsGrantedAsync(string name) => IsGrantedAsync(_principalAccessor.Principal, name);

        public async Task<bool> IsGrantedAsync(ClaimsPrincipal? claimsPrincipal, string name)
        {
            var permission = await _definitions.GetOrNullAsync(name);
            var userId = claimsPrincipal?.FindFirst(AbpClaimTypes.UserId)?.Value;
            // A principal without a user id claim is never granted, so a client-only principal
            // fails here, whereas ABP's client permission value provider can grant by client id.
            if (permission == null || !permission.IsEnabled || userId == null)
            {
                return false;
            }
            var tenantId = Guid.TryParse(claimsPrincipal!.FindFirst(AbpClaimTypes.TenantId)?.Value, out var t) ? t : (Guid?)null;
            var side = tenantId.HasValue ? MultiTenancySides.Tenant : MultiTenancySides.Host;
            if (!permission.MultiTenancySide.HasFlag(side))
            {
                return false;
            }
            var roles = claimsPrincipal.FindAll(AbpClaimTypes.Role).Select(c => c.Value).ToList();

            using var tenantScope = _currentTenant.Change(tenantId);
            using var uow = _unitOfWorkManager.Begin();
            return await _grants.AnyAsync(g => g.Name == name &&
                ((g.ProviderName == PermissionGrantProviderNames.User && g.ProviderKey == userId) ||
                 (g.ProviderName == PermissionGrantProviderNames.Role && roles.Contains(g.ProviderKey))));
        }
    }
}

namespace Volo.Abp.PermissionManagement
{
    public static class PermissionGrantProviderNames
    {
        public const string Role = "R";
        public const string User = "U";
    }

    public class PermissionGrant : Entity<Guid>, IAggregateRoot<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; protected set; }
        public string Name { get; protected set; } = null!;
        public string ProviderName { get; protected set; } = null!;
        public string ProviderKey { get; protected set; } = null!;

        protected PermissionGrant() { }

        public PermissionGrant(Guid id, string name, string providerName, string providerKey, Guid? tenantId = null) : base(id)
        {
            Name = name;
            ProviderName = providerName;
            ProviderKey = providerKey;
            TenantId = tenantId;
        }
    }
}
