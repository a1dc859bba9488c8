/*
 * Seeds the admin user and role of the host (or of one tenant): role "admin" holding every
 * permission defined for that side, user "admin" with the configured password in that role.
 */
using Microsoft.Extensions.Configuration;
using Volo.Abp;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.PermissionManagement;
using Volo.Abp.Uow;

namespace RenraTia.Data;

/// <summary>
/// Seeds a host or tenant admin inside one new transactional unit of work, under that tenant's
/// scope. It finds or creates the static admin role, then finds or creates the admin user and puts
/// the user in the role. Last, it grants the role every defined permission whose side matches. Each
/// step checks for what already exists first. IdentityResultExtensions turns a failed identity
/// result into a UserFriendlyException.
/// </summary>
public class RenraTiaIdentityDataSeeder : ITransientDependency
{
    public const string AdminUserName = "admin";
    public const string AdminRoleName = "admin";

    private readonly IdentityUserManager _userManager;
    private readonly IIdentityRoleRepository _roleRepository;
    private readonly IRepository<PermissionGrant, Guid> _grantRepository;
    private readonly IPermissionDefinitionManager _permissionDefinitions;
    private readonly IGuidGenerator _guidGenerator;
    private readonly ICurrentTenant _currentTenant;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IConfiguration _configuration;

    public RenraTiaIdentityDataSeeder(IdentityUserManager userManager, IIdentityRoleRepository roleRepository,
        IRepository<PermissionGrant, Guid> grantRepository, IPermissionDefinitionManager permissionDefinitions, IGuidGenerator guidGenerator,
        ICurrentTenant currentTenant, IUnitOfWorkManager unitOfWorkManager, IConfiguration configuration)
    {
        _userManager = userManager;
        _roleRepository = roleRepository;
        _grantRepository = grantRepository;
        _permissionDefinitions = permissionDefinitions;
        _guidGenerator = guidGenerator;
        _currentTenant = currentTenant;
        _unitOfWorkManager = unitOfWorkManager;
        _configuration = configuration;
    }

    /// <summary>Idempotent: what already exists is kept; missing grants are added.</summary>
    public virtual async Task SeedAsync(Guid? tenantId, string? adminPassword = null, string? adminEmail = null)
    {
        // Must come before the unit of work and the queries so that every lookup and insert is
        // scoped to this tenant; a null id selects the host. Disposing the scope restores the
        // previous tenant.
        using var tenantScope = _currentTenant.Change(tenantId);
        // requiresNew makes seeding commit on its own, apart from any caller's unit of work. Being
        // transactional, nothing is kept unless CompleteAsync at the end is reached.
        using var uow = _unitOfWorkManager.Begin(requiresNew: true, isTransactional: true);

        // Identity stores normalized names, so the lookup uses the upper-cased role name.
        var role = await _roleRepository.FindByNormalizedNameAsync(AdminRoleName.ToUpperInvariant());
        if (role == null)
        {
            // The new role is static and public and is tied to the same tenantId as the scope.
            role = new IdentityRole(_guidGenerator.Create(), AdminRoleName, tenantId) { IsStatic = true, IsPublic = true };
            await _roleRepository.InsertAsync(role, autoSave: true);
        }

        var user = await _userManager.FindByNameAsync(AdminUserName);
        if (user == null)
        {
            // A fixed address stands in when no adminEmail is passed.
            user = new IdentityUser(_guidGenerator.Create(), AdminUserName, adminEmail ?? "admin@renratia.local", tenantId);
            // The password comes from the argument first, then the App:AdminPassword setting, then
            // a built-in default. If CreateAsync rejects it under the identity password rules,
            // CheckErrors throws and the unit of work is not completed.
            var password = adminPassword ?? _configuration["App:AdminPassword"] ?? "1q2w3E*";
            (await _userManager.CreateAsync(user, password)).CheckErrors();
        }
        // Also runs for a user that already existed, so an admin user that lost the role gets it
        // back.
        if (!await _userManager.IsInRoleAsync(user, AdminRoleName))
        {
            (await _userManager.AddToRoleAsync(user, AdminRoleName)).CheckErrors();
        }

        // A tenant id means tenant-side permissions; no id means host-side ones.
        var side = tenantId.HasValue ? MultiTenancySides.Tenant : MultiTenancySides.Host;
        // Reads the names already granted to the admin role within the current tenant scope, so
        // reruns can skip them.
        var granted = (await _grantRepository.GetListAsync(g => g.ProviderName == PermissionGrantProviderNames.Role && g.ProviderKey == AdminRoleName))
            .Select(g => g.Name).ToHashSet();
        foreach (var permission in await _permissionDefinitions.GetPermissionsAsync())
        {
            // HasFlag lets a permission defined for both sides match either one; a host-only
            // permission is skipped when seeding a tenant. granted.Add returns false for a name
            // already present, which prevents a duplicate grant.
            if (permission.MultiTenancySide.HasFlag(side) && granted.Add(permission.Name))
            {
                // Inserted without autoSave; the grants are written when the unit of work
                // completes.
                await _grantRepository.InsertAsync(new PermissionGrant(_guidGenerator.Create(), permission.Name,
                    PermissionGrantProviderNames.Role, AdminRoleName, tenantId));
            }
        }

        // Commits role, user, membership and grants together; an exception earlier leaves the unit
        // of work uncompleted, so none of it is saved.
        await uow.CompleteAsync();
    }
}

public static class IdentityResultExtensions
{
    public static void CheckErrors(this Microsoft.AspNetCore.Identity.IdentityResult result)
    {
        if (!result.Succeeded)
        {
            // Joins every error description with spaces into one message that the user can see.
            throw new UserFriendlyException(string.Join(" ", result.Errors.Select(e => e.Description)));
        }
    }
}
