/*
 * The little of ABP's Identity and PermissionManagement modules that tries need and no job of the
 * project offers: create a user with roles and create a role in the current tenant, and set the
 * permissions granted to a role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenraTia.Data;
using RenraTia.Localization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.Localization;
using Volo.Abp.MultiTenancy;
using Volo.Abp.PermissionManagement;

namespace RenraTia.Controllers;

/// <summary>
/// The permission names the Authorize attributes below ask for; each has to be defined by
/// IdentityPermissionDefinitionProvider to be known to the permission system.
/// </summary>
public static class IdentityPermissions
{
    public const string CreateUsers = "AbpIdentity.Users.Create";
    public const string CreateRoles = "AbpIdentity.Roles.Create";
    public const string ManageRolePermissions = "AbpIdentity.Roles.ManagePermissions";
}

/// <summary>
/// Registers the three names under an "AbpIdentity" group, with display names from
/// RenraTiaResource. SetRolePermissionsAsync refuses any name that has no definition, so one of
/// these names can be granted to a role only while it is defined here.
/// </summary>
public class IdentityPermissionDefinitionProvider : PermissionDefinitionProvider
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = context.AddGroup("AbpIdentity", LocalizableString.Create<RenraTiaResource>("Permission:AbpIdentity"));
        group.AddPermission(IdentityPermissions.CreateUsers, LocalizableString.Create<RenraTiaResource>("Permission:AbpIdentity.Users.Create"));
        group.AddPermission(IdentityPermissions.CreateRoles, LocalizableString.Create<RenraTiaResource>("Permission:AbpIdentity.Roles.Create"));
        group.AddPermission(IdentityPermissions.ManageRolePermissions, LocalizableString.Create<RenraTiaResource>("Permission:AbpIdentity.Roles.ManagePermissions"));
    }
}

public class IdentityUserCreateDto
{
    public string UserName { get; set; } = null!;
    public string Email { get; set; } = null!;
    public string Password { get; set; } = null!;
    public string? Name { get; set; }
    public string? PhoneNumber { get; set; }
    /// <summary>
    /// Defaults to an empty list, so a request without RoleNames creates a user with no roles.
    /// </summary>
    public List<string> RoleNames { get; set; } = [];
}

public class IdentityRoleCreateDto
{
    public string Name { get; set; } = null!;
}

public class IdentityEntityCreatedDto
{
    public Guid Id { get; set; }
}

/// <summary>
/// Has no class-level route; each action carries its full path.
/// </summary>
[ApiController]
public class IdentityAdminController : ControllerBase
{
    private readonly IdentityUserManager _userManager;
    private readonly IIdentityRoleRepository _roleRepository;
    private readonly IRepository<PermissionGrant, Guid> _grantRepository;
    private readonly IPermissionDefinitionManager _permissionDefinitions;
    private readonly ICurrentTenant _currentTenant;
    private readonly IGuidGenerator _guidGenerator;

    public IdentityAdminController(IdentityUserManager userManager, IIdentityRoleRepository roleRepository,
        IRepository<PermissionGrant, Guid> grantRepository, IPermissionDefinitionManager permissionDefinitions,
        ICurrentTenant currentTenant, IGuidGenerator guidGenerator)
    {
        _userManager = userManager;
        _roleRepository = roleRepository;
        _grantRepository = grantRepository;
        _permissionDefinitions = permissionDefinitions;
        _currentTenant = currentTenant;
        _guidGenerator = guidGenerator;
    }

    [HttpPost("api/identity/users")]
    [Authorize(IdentityPermissions.CreateUsers)]
    public async Task<IdentityEntityCreatedDto> CreateUserAsync([FromBody] IdentityUserCreateDto input)
    {
        // The id comes from the GUID generator before the user is saved, and the user belongs to
        // the current tenant, which is null on the host. Name may stay null.
        var user = new IdentityUser(_guidGenerator.Create(), input.UserName, input.Email, _currentTenant.Id) { Name = input.Name };
        // The phone number is stored as unconfirmed (false).
        user.SetPhoneNumber(input.PhoneNumber, false);
        (await _userManager.CreateAsync(user, input.Password)).CheckErrors();
        (await _userManager.SetRolesAsync(user, input.RoleNames)).CheckErrors();
        // Both CreateAsync and SetRolesAsync have passed CheckErrors by now, so the id returned is
        // that of a user that has its roles.
        return new IdentityEntityCreatedDto { Id = user.Id };
    }

    [HttpPost("api/identity/roles")]
    [Authorize(IdentityPermissions.CreateRoles)]
    public async Task<IdentityEntityCreatedDto> CreateRoleAsync([FromBody] IdentityRoleCreateDto input)
    {
        // Creates the role in the current tenant and inserts it directly; no check for an existing
        // role of the same name is made here.
        var role = new IdentityRole(_guidGenerator.Create(), input.Name, _currentTenant.Id);
        await _roleRepository.InsertAsync(role);
        return new IdentityEntityCreatedDto { Id = role.Id };
    }

    /// <summary>Replaces the role's grants with the given permission names (unknown names are refused).</summary>
    [HttpPut("api/permission-management/roles/{roleName}/permissions")]
    [Authorize(IdentityPermissions.ManageRolePermissions)]
    public async Task SetRolePermissionsAsync(string roleName, [FromBody] List<string> permissionNames)
    {
        // Every name is checked before anything is deleted, so a list like ["A", "Bogus"] throws
        // and leaves the role's existing grants as they were.
        foreach (var name in permissionNames)
        {
            if (await _permissionDefinitions.GetOrNullAsync(name) == null)
            {
                throw new Volo.Abp.UserFriendlyException("Unknown permission: " + name);
            }
        }
        // Role grants are keyed by role name, not role id, so this removes every grant whose role
        // key equals roleName. An empty list therefore strips the role of all its permissions.
        await _grantRepository.DeleteAsync(g => g.ProviderName == PermissionGrantProviderNames.Role && g.ProviderKey == roleName);
        // Distinct lets a duplicate name add only one grant: ["A", "A"] inserts a single grant for
        // A.
        foreach (var name in permissionNames.Distinct())
        {
            // Each new grant is tagged with the current tenant's id.
            await _grantRepository.InsertAsync(new PermissionGrant(_guidGenerator.Create(), name, PermissionGrantProviderNames.Role, roleName, _currentTenant.Id));
        }
    }
}
