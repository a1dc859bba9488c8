/*
 * Shared steps of the SaaS tests: a school provisioned with a database of its own, with an owner
 * holding the given permissions (role and owner made through the services in the school), and
 * editions and subscriptions made through the program's own services over HTTP.
 */
using System.Text.Json;
using RenraTia.Data;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.PermissionManagement;

namespace RenraTia.Saas;

public record SaasTenant(Guid Id, string Name, HttpClient Owner);

public static class SaasTestKit
{
    public static string Tag() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>A school (made by create-tenant-with-databases) and its owner (role "owner" with the permissions, and the right to create users), signed in.</summary>
    public static async Task<SaasTenant> CreateTenantAsync(this RenraTiaTestFixture fixture, params string[] permissions)
    {
        var (id, name, _, _) = await MultiTenancy.TenantDatabases.ProvisionAsync(await fixture.LoginAsync());
        await fixture.WithUnitOfWorkAsync(async sp =>
        {
            await sp.GetRequiredService<IIdentityRoleRepository>().InsertAsync(new IdentityRole(Guid.NewGuid(), "owner", id), autoSave: true);
            foreach (var permission in permissions.Append("AbpIdentity.Users.Create"))
            {
                await sp.GetRequiredService<IRepository<PermissionGrant, Guid>>().InsertAsync(
                    new PermissionGrant(Guid.NewGuid(), permission, PermissionGrantProviderNames.Role, "owner", id), autoSave: true);
            }
            var users = sp.GetRequiredService<IdentityUserManager>();
            var owner = new IdentityUser(Guid.NewGuid(), "owner", "owner@" + name + ".test", id);
            (await users.CreateAsync(owner, RenraTiaTestFixture.AdminPassword)).CheckErrors();
            (await users.SetRolesAsync(owner, ["owner"])).CheckErrors();
        }, tenantId: id);
        return new SaasTenant(id, name, await fixture.LoginAsync("owner", tenant: name));
    }

    /// <summary>Creates a user with role owner in the tenant of the signed-in client.</summary>
    public static Task<JsonElement> CreateUserAsync(HttpClient admin, string userName, System.Net.HttpStatusCode expected = System.Net.HttpStatusCode.OK)
        => admin.PostJsonAsync("/api/identity/users",
            new { userName, email = userName + "@saas.test", password = RenraTiaTestFixture.AdminPassword, roleNames = new[] { "owner" } }, expected);

    public static async Task<Guid> CreateEditionAsync(HttpClient admin, string code, decimal price, int maxUsers = 0, int maxStorageMb = 0)
        => (await admin.PostJsonAsync("/api/app/editions/create", new
        {
            code, name = "套餐" + code, maxUsers, maxStorageMb, maxTextbooks = 10, maxOrganizationUnits = 5, monthlyPrice = price,
            trialDays = 7, isActive = true, sort = 1
        })).GetProperty("id").GetGuid();

    public static Task<JsonElement> SubscribeAsync(HttpClient admin, Guid tenantId, Guid editionId, DateTime? endTime)
        => admin.PostJsonAsync("/api/app/tenant-subscriptions/save", new { tenantId, editionId, endTime, isTrial = false });
}
