/*
 * Department tree and members, positions limited by the caller's data scope, and the data scope
 * rules themselves.
 */
using System.Net;
using static RenraTia.TestHttp;

namespace RenraTia.Platform;

[Collection(RenraTiaCollection.Name)]
public class OrganizationTests(RenraTiaTestFixture fixture)
{

    [Fact]
    public async Task Departments_form_a_tree_with_member_counts_and_guard_their_deletion()
    {
        var admin = await fixture.LoginAsync();
        // A random six-character suffix keeps the root name unique, since departments persist
        // across tests in the shared collection.
        var root = await admin.PostJsonAsync("/api/app/organization-units/create", new { displayName = "总部" + Guid.NewGuid().ToString("N")[..6] });
        var rootId = root.GetProperty("id").GetGuid();
        var child = await admin.PostJsonAsync("/api/app/organization-units/create", new { displayName = "教务部", parentId = rootId });
        var childId = child.GetProperty("id").GetGuid();
        // The child sits at level 2, and its code is the root's code plus a "." and its own part.
        Assert.Equal(2, child.GetProperty("level").GetInt32());
        Assert.StartsWith(root.GetProperty("code").GetString() + ".", child.GetProperty("code").GetString());
        // A second department with the same name under the same parent is refused with 050003.
        Assert.Equal("RenraTia:050003", Code(await admin.PostJsonAsync("/api/app/organization-units/create",
            new { displayName = "教务部", parentId = rootId }, HttpStatusCode.Forbidden)));

        var renamed = await admin.PostJsonAsync($"/api/app/organization-units/{childId}/rename", new { displayName = "教学部" });
        Assert.Equal("教学部", renamed.GetProperty("displayName").GetString());

        await admin.PostJsonAsync($"/api/app/organization-units/{childId}/add-member", new { userId = fixture.AdminUserId });
        // Adding a user who is already a member is refused with 050004.
        Assert.Equal("RenraTia:050004", Code(await admin.PostJsonAsync($"/api/app/organization-units/{childId}/add-member",
            new { userId = fixture.AdminUserId }, HttpStatusCode.Forbidden)));
        var members = await admin.GetJsonAsync($"/api/app/organization-units/get-members?organizationUnitId={childId}");
        Assert.Equal("admin", members.GetProperty("items")[0].GetProperty("userName").GetString());
        Assert.Contains("教学部", members.GetProperty("items")[0].GetProperty("departmentNames").GetString());

        var tree = await admin.GetJsonAsync("/api/app/organization-units/get-tree");
        var node = tree.GetProperty("items").EnumerateArray().Single(n => n.GetProperty("id").GetGuid() == rootId);
        // The root has no direct members, but its total counts the one member of its child.
        Assert.Equal(0, node.GetProperty("memberCount").GetInt32());
        Assert.Equal(1, node.GetProperty("totalMemberCount").GetInt32());
        Assert.Equal(childId, node.GetProperty("children")[0].GetProperty("id").GetGuid());
        var lookup = await admin.GetJsonAsync("/api/app/organization-units/get-lookup");
        // The lookup indents the level-2 child's name with one full-width space.
        Assert.Contains(lookup.GetProperty("items").EnumerateArray(), x => x.GetProperty("displayName").GetString() == "　教学部");

        // Deleting the root while it has a child gives 050001; deleting the child while it has a
        // member gives 050002.
        Assert.Equal("RenraTia:050001", Code(await admin.DeleteJsonAsync($"/api/app/organization-units/{rootId}/delete", HttpStatusCode.Forbidden)));
        Assert.Equal("RenraTia:050002", Code(await admin.DeleteJsonAsync($"/api/app/organization-units/{childId}/delete", HttpStatusCode.Forbidden)));
        await admin.DeleteJsonAsync($"/api/app/organization-units/{childId}/remove-member?userId={fixture.AdminUserId}");
        // Removing a member who is no longer in the department gives 050005.
        Assert.Equal("RenraTia:050005", Code(await admin.DeleteJsonAsync(
            $"/api/app/organization-units/{childId}/remove-member?userId={fixture.AdminUserId}", HttpStatusCode.Forbidden)));
        // The child must be deleted before the root, or the root deletion hits the child guard
        // again.
        await admin.DeleteJsonAsync($"/api/app/organization-units/{childId}/delete");
        await admin.DeleteJsonAsync($"/api/app/organization-units/{rootId}/delete");
    }

    [Fact]
    public async Task A_user_scoped_to_one_department_sees_only_its_positions()
    {
        var admin = await fixture.LoginAsync();
        var suffix = Guid.NewGuid().ToString("N")[..6];
        var sales = (await admin.PostJsonAsync("/api/app/organization-units/create", new { displayName = "销售" + suffix })).GetProperty("id").GetGuid();
        // East is a child of Sales, and HR is a separate root, so the three positions test each
        // data-scope level.
        var east = (await admin.PostJsonAsync("/api/app/organization-units/create", new { displayName = "华东", parentId = sales })).GetProperty("id").GetGuid();
        var hr = (await admin.PostJsonAsync("/api/app/organization-units/create", new { displayName = "人事" + suffix })).GetProperty("id").GetGuid();
        await admin.PostJsonAsync("/api/app/positions/create", new { code = "S" + suffix, name = "销售经理", departmentId = sales });
        await admin.PostJsonAsync("/api/app/positions/create", new { code = "E" + suffix, name = "华东专员", departmentId = east });
        await admin.PostJsonAsync("/api/app/positions/create", new { code = "H" + suffix, name = "招聘专员", departmentId = hr });
        // Position codes must be unique; reusing HR's code gives PositionCodeDuplicated.
        Assert.Equal("RenraTia:PositionCodeDuplicated", Code(await admin.PostJsonAsync("/api/app/positions/create",
            new { code = "H" + suffix, name = "重复", departmentId = hr }, HttpStatusCode.Forbidden)));

        await admin.PostJsonAsync("/api/identity/roles", new { name = "viewer" + suffix });
        // The role gets only the Positions permission, so the viewer can list positions but not
        // create them, as the last step shows.
        await admin.PutJsonAsync($"/api/permission-management/roles/viewer{suffix}/permissions", new[] { "RenraTia.Positions" });
        var viewer = await fixture.CreateUserAndLoginAsync("viewer" + suffix, "viewer" + suffix);
        // The viewer's user id is found through the member search filtered by its name.
        var viewerId = (await admin.GetJsonAsync($"/api/app/organization-units/get-members?filterText=viewer{suffix}"))
            .GetProperty("items")[0].GetProperty("userId").GetGuid();
        // Filtering by the suffix limits the list to this test's positions.
        var filter = "/api/app/positions/get-list?filterText=" + suffix + "&maxResultCount=50";
        async Task<string[]> VisibleAsync() => (await viewer.GetJsonAsync(filter)).GetProperty("items").EnumerateArray()
            .Select(x => x.GetProperty("name").GetString()!).OrderBy(x => x).ToArray();

        Assert.Empty(await VisibleAsync()); // Self by default: the viewer created none of them
        var scope = await admin.GetJsonAsync($"/api/app/data-scope/{viewerId}/get");
        Assert.Equal((int)DataScopeType.Self, scope.GetProperty("scope").GetInt32());

        // Department scope on Sales shows only Sales' own position, not the one in its child East.
        await admin.PostJsonAsync($"/api/app/data-scope/{viewerId}/set", new { scope = DataScopeType.Department, departmentId = sales });
        Assert.Equal(["销售经理"], await VisibleAsync());
        // DepartmentAndChildren adds East's position; the response also names the chosen
        // department.
        var set = await admin.PostJsonAsync($"/api/app/data-scope/{viewerId}/set", new { scope = DataScopeType.DepartmentAndChildren, departmentId = sales });
        Assert.Equal("销售" + suffix, set.GetProperty("departmentName").GetString());
        Assert.Equal(["华东专员", "销售经理"], await VisibleAsync());
        // All shows the three positions created here, including HR's.
        await admin.PostJsonAsync($"/api/app/data-scope/{viewerId}/set", new { scope = DataScopeType.All });
        Assert.Equal(3, (await VisibleAsync()).Length);

        var list = await admin.GetJsonAsync("/api/app/data-scope/get-list?maxResultCount=100");
        Assert.Contains(list.GetProperty("items").EnumerateArray(), x => x.GetProperty("userName").GetString() == "viewer" + suffix);
        await viewer.PostJsonAsync("/api/app/positions/create", new { code = "X" + suffix, name = "x" }, HttpStatusCode.Forbidden);
    }

    [Fact]
    public async Task Department_scope_without_a_department_uses_the_users_own_departments()
    {
        var admin = await fixture.LoginAsync();
        var suffix = Guid.NewGuid().ToString("N")[..6];
        var unit = (await admin.PostJsonAsync("/api/app/organization-units/create", new { displayName = "财务" + suffix })).GetProperty("id").GetGuid();
        await admin.PostJsonAsync("/api/app/positions/create", new { code = "F" + suffix, name = "会计", departmentId = unit });
        // A position with no department, created by the admin.
        await admin.PostJsonAsync("/api/app/positions/create", new { code = "N" + suffix, name = "无部门" });
        await admin.PostJsonAsync("/api/identity/roles", new { name = "fin" + suffix });
        await admin.PutJsonAsync($"/api/permission-management/roles/fin{suffix}/permissions", new[] { "RenraTia.Positions", "RenraTia.Positions.Create" });
        var user = await fixture.CreateUserAndLoginAsync("fin" + suffix, "fin" + suffix);
        var userId = (await admin.GetJsonAsync($"/api/app/organization-units/get-members?filterText=fin{suffix}")).GetProperty("items")[0].GetProperty("userId").GetGuid();
        await admin.PostJsonAsync($"/api/app/organization-units/{unit}/add-member", new { userId });
        // Department scope is set without a department id, so the user's own membership in the
        // unit added above decides what they see.
        await admin.PostJsonAsync($"/api/app/data-scope/{userId}/set", new { scope = DataScopeType.Department });
        // Created by the scoped user without a department, so it is visible only as one of the
        // user's own records.
        await user.PostJsonAsync("/api/app/positions/create", new { code = "O" + suffix, name = "本人创建" });

        var names = (await user.GetJsonAsync("/api/app/positions/get-list?filterText=" + suffix)).GetProperty("items").EnumerateArray()
            .Select(x => x.GetProperty("name").GetString()).OrderBy(x => x).ToArray();
        // The user sees the unit's position and their own, but not the admin's position that has
        // no department.
        Assert.Equal(["会计", "本人创建"], names);

        var positions = (await admin.GetJsonAsync($"/api/app/positions/get-list?filterText=N{suffix}")).GetProperty("items");
        var id = positions[0].GetProperty("id").GetGuid();
        // The update moves the departmentless position into the unit, renames it and disables it;
        // the read back shows all three changes.
        await admin.PutJsonAsync($"/api/app/positions/{id}/update", new { code = "N" + suffix, name = "改名", departmentId = unit, isEnabled = false });
        var position = await admin.GetJsonAsync($"/api/app/positions/{id}/get");
        Assert.Equal(("改名", "财务" + suffix, false), (position.GetProperty("name").GetString(), position.GetProperty("departmentName").GetString(),
            position.GetProperty("isEnabled").GetBoolean()));
        Assert.Contains((await admin.GetJsonAsync("/api/app/positions/get-departments")).GetProperty("items").EnumerateArray(),
            d => d.GetProperty("id").GetGuid() == unit);
        // After deletion, fetching the position gives 404.
        await admin.DeleteJsonAsync($"/api/app/positions/{id}/delete");
        await admin.GetJsonAsync($"/api/app/positions/{id}/get", HttpStatusCode.NotFound);
    }
}
