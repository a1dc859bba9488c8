/*
 * Open API clients: a key acts as its bound user (a school's key as the school's user), is refused
 * when wrong, disabled or expired, and each call is logged; the cleanup job removes old call logs.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using RenraTia.Platform.OpenApi;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Security;

/// <summary>
/// Every test names its rows with a fresh random suffix or a newly provisioned school, so that its
/// filters by name, key id or tenant match only what that test made.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class OpenApiTests(RenraTiaTestFixture fixture)
{
    /// <summary>
    /// Each call builds a new client with cookies off, so every request is authenticated by the
    /// X-Api-Key header alone and no sign-in cookie can take the key's place.
    /// </summary>
    private HttpClient KeyClient(string apiKey)
    {
        var client = fixture.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        client.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
        return client;
    }

    [Fact]
    public async Task An_api_key_acts_as_its_bound_user_and_each_call_is_logged()
    {
        // Six hex digits taken from the 32-digit "N" form of a new GUID; every name, role and
        // client below carries them.
        var suffix = Guid.NewGuid().ToString("N")[..6];
        var admin = await fixture.LoginAsync();
        await admin.PostJsonAsync("/api/identity/roles", new { name = "api" + suffix });
        // The role holds only the positions permission. That is why the key below can list
        // positions but gets 403 on the api client list.
        await admin.PutJsonAsync($"/api/permission-management/roles/api{suffix}/permissions", new[] { "RenraTia.Positions" });
        await fixture.CreateUserAndLoginAsync("bot" + suffix, "api" + suffix);
        var users = await admin.GetJsonAsync("/api/app/api-clients/get-users");
        // Single throws unless exactly one user has the bot's name, so the bound user id is
        // unambiguous.
        var userId = users.EnumerateArray().Single(u => u.GetProperty("userName").GetString() == "bot" + suffix).GetProperty("id").GetGuid();
        var created = await admin.PostJsonAsync("/api/app/api-clients/create", new { name = "ERP" + suffix, boundUserId = userId });
        var id = created.GetProperty("id").GetGuid();
        var keyId = created.GetProperty("keyId").GetString()!;
        var apiKey = created.GetProperty("apiKey").GetString()!;
        // The full key is the key id and the secret joined by a dot. The wrong-key call below
        // keeps the id and changes only the part after the dot, so the client is found but the
        // secret check fails, and the call is logged as InvalidKey.
        Assert.Equal(keyId + "." + created.GetProperty("secret").GetString(), apiKey);

        await KeyClient(apiKey).GetJsonAsync("/api/app/positions/get-list");
        await KeyClient(apiKey).GetJsonAsync("/api/app/api-clients/get-list", HttpStatusCode.Forbidden); // the bound user's rights only
        await KeyClient(keyId + ".wrong").GetJsonAsync("/api/app/positions/get-list", HttpStatusCode.Unauthorized);
        var client = await admin.GetJsonAsync($"/api/app/api-clients/{id}/get");
        Assert.Equal(2, client.GetProperty("callCount").GetInt64());
        Assert.Equal("bot" + suffix, client.GetProperty("boundUserName").GetString());

        // Each update sends the name and bound user again and changes one thing. In turn this
        // produces the Disabled refusal, then Expired (expiry a minute in the past), then
        // IpNotAllowed, because the listed address is not the test client's.
        await admin.PutJsonAsync($"/api/app/api-clients/{id}/update", new { name = "ERP" + suffix, boundUserId = userId, isActive = false });
        await KeyClient(apiKey).GetJsonAsync("/api/app/positions/get-list", HttpStatusCode.Unauthorized);
        await admin.PutJsonAsync($"/api/app/api-clients/{id}/update",
            new { name = "ERP" + suffix, boundUserId = userId, isActive = true, expireTime = DateTime.Now.AddMinutes(-1) });
        await KeyClient(apiKey).GetJsonAsync("/api/app/positions/get-list", HttpStatusCode.Unauthorized);
        await admin.PutJsonAsync($"/api/app/api-clients/{id}/update",
            new { name = "ERP" + suffix, boundUserId = userId, isActive = true, allowedIps = "10.9.9.9" });
        await KeyClient(apiKey).GetJsonAsync("/api/app/positions/get-list", HttpStatusCode.Unauthorized);
        // The last update leaves no expiry and no address list, so after the reset the old key is
        // refused only because its secret changed.
        await admin.PutJsonAsync($"/api/app/api-clients/{id}/update", new { name = "ERP" + suffix, boundUserId = userId, isActive = true });

        // Resetting keeps the key id and issues a new secret, so the old full key becomes
        // InvalidKey and the new one succeeds.
        var reset = await admin.PostJsonAsync($"/api/app/api-clients/{id}/reset-secret");
        Assert.Equal(keyId, reset.GetProperty("keyId").GetString());
        await KeyClient(apiKey).GetJsonAsync("/api/app/positions/get-list", HttpStatusCode.Unauthorized);
        await KeyClient(reset.GetProperty("apiKey").GetString()!).GetJsonAsync("/api/app/positions/get-list");

        // The list comes newest first and reversing it gives call order. The eight rows are the
        // eight calls made with this key id so far, well under the 50 read.
        var logs = await admin.GetJsonAsync($"/api/app/api-call-logs/get-list?keyId={keyId}&maxResultCount=50");
        var rows = logs.GetProperty("items").EnumerateArray().Reverse()
            .Select(x => (x.GetProperty("statusCode").GetInt32(), x.GetProperty("success").GetBoolean(), x.GetProperty("failReason").GetString())).ToList();
        // A request that passes the key check but is forbidden is logged with its HTTP status as
        // the reason. Refusals at the key check carry a named reason and 401.
        Assert.Equal([(200, true, null), (403, false, "HTTP 403"), (401, false, "InvalidKey"), (401, false, "Disabled"), (401, false, "Expired"),
            (401, false, "IpNotAllowed"), (401, false, "InvalidKey"), (200, true, null)], rows);
        // items[0] is read from the unreversed list, so this is the newest row: the successful
        // call with the reset key.
        Assert.Equal("/api/app/positions/get-list", logs.GetProperty("items")[0].GetProperty("path").GetString());
        var listed = await admin.GetJsonAsync($"/api/app/api-clients/get-list?filterText={keyId}");
        // False because the last update cleared the expiry.
        Assert.False(listed.GetProperty("items")[0].GetProperty("isExpired").GetBoolean());
        await admin.DeleteJsonAsync($"/api/app/api-clients/{id}/delete");
        await KeyClient(reset.GetProperty("apiKey").GetString()!).GetJsonAsync("/api/app/positions/get-list", HttpStatusCode.Unauthorized);
        // Six failures carry this client's name: the 403 and five 401s. The 401 after deletion is
        // not matched by the name filter, so the count is not seven.
        Assert.Equal(6, (await admin.GetJsonAsync($"/api/app/api-call-logs/get-list?filterText=ERP{suffix}&success=false")).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task A_schools_api_key_acts_as_the_schools_user()
    {
        // Provisions a school and signs in as its admin; the key is created by that admin and
        // bound to the school's own admin user.
        var school = await MultiTenancy.TenantDatabases.ProvisionAsync(await fixture.LoginAsync());
        var admin = await fixture.LoginAsync(tenant: school.Name);
        var userId = (await admin.GetJsonAsync("/api/app/api-clients/get-users")).EnumerateArray()
            .Single(u => u.GetProperty("userName").GetString() == "admin").GetProperty("id").GetGuid();
        var created = await admin.PostJsonAsync("/api/app/api-clients/create", new { name = "ERP", boundUserId = userId });

        // The key client sends only the key header, yet the billing overview answers with the
        // school's tenant id. So the tenant is resolved from the key alone.
        var quota = await KeyClient(created.GetProperty("apiKey").GetString()!).GetJsonAsync("/api/app/tenant-billing/get-overview");
        Assert.Equal(school.Id, quota.GetProperty("quota").GetProperty("tenantId").GetGuid());
        var logs = await admin.GetJsonAsync($"/api/app/api-call-logs/get-list?keyId={created.GetProperty("keyId").GetString()}");
        // The school admin's log list holds exactly this one successful call.
        Assert.True(Assert.Single(logs.GetProperty("items").EnumerateArray()).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task The_cleanup_job_removes_call_logs_older_than_30_days()
    {
        // Backdated 31 days, one day past the 30-day cut-off. The initializer sets CreationTime
        // after the constructor runs, while the recent row keeps its constructor default.
        var old = new ApiCallLog(Guid.NewGuid(), null, "old-key", null, "GET", "/x", 200, 1, null, true, null) { CreationTime = DateTime.Now.AddDays(-31) };
        var recent = new ApiCallLog(Guid.NewGuid(), null, "recent-key", null, "GET", "/x", 200, 1, null, true, null);
        await fixture.WithUnitOfWorkAsync(async sp =>
        {
            var repository = sp.GetRequiredService<IRepository<ApiCallLog, Guid>>();
            await repository.InsertAsync(old);
            await repository.InsertAsync(recent);
        });
        var admin = await fixture.LoginAsync();
        // The cron expression schedules a daily 03:00 run, but run-now executes the job at once
        // and returns its message as a JSON string.
        var job = await admin.PostJsonAsync("/api/app/scheduled-jobs/create",
            new { name = "调用日志清理", jobKey = "api-call-log-cleanup", cronExpression = "0 3 * * *", isEnabled = true });
        // The message reports 1 removed row, because only the backdated log is past the cut-off.
        Assert.Equal("已清理 1 条 30 天前的调用日志", (await admin.PostJsonAsync($"/api/app/scheduled-jobs/{job.GetProperty("id").GetGuid()}/run-now")).GetString());
        // Only the two key ids inserted here end in "-key", so the read is limited to them. Only
        // the recent one remains.
        var left = await fixture.WithUnitOfWorkAsync(async sp => (await sp.GetRequiredService<IRepository<ApiCallLog, Guid>>().GetListAsync(x => x.KeyId.EndsWith("-key")))
            .Select(x => x.KeyId).ToList());
        Assert.Equal(["recent-key"], left);
    }
}
