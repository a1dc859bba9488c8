/*
 * Dictionary types and data over HTTP: CRUD with data counts, the cached enabled-item lookup
 * cleared before and after a restart, Excel export through a download token, concurrency stamps,
 * and permission refusal.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using MiniExcelLibs;
using StackExchange.Redis;

namespace RenraTia.Platform;

/// <summary>
/// All tests in this class share one RenraTiaTestFixture through the xUnit collection, so they run
/// one after another against the same host, database and Redis. Each test therefore makes its own
/// unique dictionary codes.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class DictionaryTests(RenraTiaTestFixture fixture)
{
    /// <summary>
    /// Builds the shared starting state for the tests below. It makes one type with three items:
    /// two enabled (sort 2 and sort 1) and one disabled (sort 3). It returns the signed-in admin
    /// client, the new type id and the code. Later assertions depend on these numbers: dataCount 3,
    /// two enabled items ordered primary then junior, and one item with status "1".
    /// </summary>
    private async Task<(HttpClient Admin, int TypeId, string Code)> CreateTypeWithDataAsync()
    {
        var admin = await fixture.LoginAsync();
        // The code is "dt_" plus 8 random hex characters, so filtering by dictType matches only
        // this test's type.
        var code = "dt_" + Guid.NewGuid().ToString("N")[..8];
        var type = await admin.PostJsonAsync("/api/app/sys-dict-types/create", new { dictName = "阶段", dictType = code, status = "0" });
        var typeId = type.GetProperty("id").GetInt32();
        // Items are inserted out of sort order (2, 1, 3), so the lookup's ordering must come from
        // dictSort and not from insertion order.
        await admin.PostJsonAsync("/api/app/sys-dict-datas/create", new { sysDictTypeId = typeId, dictSort = 2, dictLabel = "初中", dictValue = "junior", dictType = code, status = "0" });
        await admin.PostJsonAsync("/api/app/sys-dict-datas/create", new { sysDictTypeId = typeId, dictSort = 1, dictLabel = "小学", dictValue = "primary", dictType = code, status = "0" });
        // Status "1" is the disabled item. It is still counted in dataCount, but the enabled-items
        // lookup leaves it out, and the status=1 bulk delete later removes it.
        await admin.PostJsonAsync("/api/app/sys-dict-datas/create", new { sysDictTypeId = typeId, dictSort = 3, dictLabel = "停用", dictValue = "off", dictType = code, status = "1" });
        return (admin, typeId, code);
    }

    [Fact]
    public async Task Types_list_with_data_counts_and_lookup_returns_enabled_items_in_order()
    {
        var (admin, typeId, code) = await CreateTypeWithDataAsync();

        var list = await admin.GetJsonAsync($"/api/app/sys-dict-types/get-list?dictType={code}");
        // The count is exactly 1 because the code is unique to this call.
        Assert.Equal(1, list.GetProperty("totalCount").GetInt32());
        Assert.Equal(3, list.GetProperty("items")[0].GetProperty("dataCount").GetInt32());

        var items = await admin.GetJsonAsync($"/api/app/sys-dict-data-lookup/get-enabled-items?dictType={code}");
        // Only enabled items come back, sorted by ascending dictSort: primary (1) before junior
        // (2). The disabled "off" (3) is absent.
        Assert.Equal(["primary", "junior"], items.EnumerateArray().Select(i => i.GetProperty("value").GetString()));

        // Sorting by dictSort desc puts "off" (sort 3) first. Each list row nests the data item
        // together with its parent type.
        var data = await admin.GetJsonAsync($"/api/app/sys-dict-datas/get-list?sysDictTypeId={typeId}&sorting=dictSort desc");
        Assert.Equal("off", data.GetProperty("items")[0].GetProperty("sysDictData").GetProperty("dictValue").GetString());
        Assert.Equal(code, data.GetProperty("items")[0].GetProperty("sysDictType").GetProperty("dictType").GetString());
    }

    [Fact]
    public async Task Lookup_is_cached_until_the_cache_is_cleared()
    {
        var (admin, typeId, code) = await CreateTypeWithDataAsync();
        // This first lookup fills the SysDict cache entry for the code.
        await admin.GetJsonAsync($"/api/app/sys-dict-data-lookup/get-enabled-items?dictType={code}");
        // The item is added after the cache was filled, so the next lookup tells a cached answer
        // apart from a fresh read.
        await admin.PostJsonAsync("/api/app/sys-dict-datas/create", new { sysDictTypeId = typeId, dictSort = 9, dictLabel = "高中", dictValue = "senior", dictType = code, status = "0" });

        var cached = await admin.GetJsonAsync($"/api/app/sys-dict-data-lookup/get-enabled-items?dictType={code}");
        // Still 2: the cached list is served and the new "senior" item is not seen.
        Assert.Equal(2, cached.GetArrayLength());

        var overview = await admin.GetJsonAsync("/api/app/cache-management/get?cacheName=SysDict");
        // The cache entry's key is the dictType code itself.
        Assert.Contains(overview.GetProperty("entries").EnumerateArray(), e => e.GetProperty("key").GetString() == code);

        // Only this code's key is cleared. The reload then sees three enabled items: primary,
        // junior and senior.
        await admin.PostJsonAsync($"/api/app/cache-management/clear-key?cacheName=SysDict&key={code}");
        var fresh = await admin.GetJsonAsync($"/api/app/sys-dict-data-lookup/get-enabled-items?dictType={code}");
        Assert.Equal(3, fresh.GetArrayLength());

        // A restarted host lists and clears the entry that Redis still holds.
        await using var restarted = fixture.WithWebHostBuilder(_ => { });
        // CreateClient keeps cookies by default, so the login below leaves the restarted client
        // signed in for the calls that follow.
        var restartedAdmin = restarted.CreateClient();
        await restartedAdmin.PostJsonAsync("/api/account/login", new { userNameOrEmailAddress = "admin", password = RenraTiaTestFixture.AdminPassword });
        overview = await restartedAdmin.GetJsonAsync("/api/app/cache-management/get?cacheName=SysDict");
        Assert.Contains(overview.GetProperty("entries").EnumerateArray(), e => e.GetProperty("key").GetString() == code);
        // A fourth enabled item goes in through the first host before clear-all. The final count
        // of 4 can only appear if the restarted host really removed the Redis entry; otherwise the
        // cached 3 would be returned.
        await admin.PostJsonAsync("/api/app/sys-dict-datas/create", new { sysDictTypeId = typeId, dictSort = 10, dictLabel = "大学", dictValue = "college", dictType = code, status = "0" });
        await restartedAdmin.PostJsonAsync("/api/app/cache-management/clear-all");
        // Redis is read directly. The key has the form "RenraTia:SysDict:" plus the dictType code.
        Assert.False(await fixture.Services.GetRequiredService<IConnectionMultiplexer>().GetDatabase().KeyExistsAsync($"RenraTia:SysDict:{code}"));
        // Without a cacheName, the overview still must not list the cleared code.
        overview = await admin.GetJsonAsync("/api/app/cache-management/get");
        Assert.DoesNotContain(overview.GetProperty("entries").EnumerateArray(), e => e.GetProperty("key").GetString() == code);
        // The 4 items are primary, junior, senior and college, now read fresh after the clear.
        Assert.Equal(4, (await admin.GetJsonAsync($"/api/app/sys-dict-data-lookup/get-enabled-items?dictType={code}")).GetArrayLength());
    }

    [Fact]
    public async Task Excel_export_needs_a_live_download_token()
    {
        var (admin, _, code) = await CreateTypeWithDataAsync();
        // The token is issued to the signed-in admin and then used by a client without a session.
        var token = (await admin.GetJsonAsync("/api/app/sys-dict-datas/get-download-token")).GetProperty("token").GetString();

        // A fresh client carries no cookies, so the download token alone has to authorize the
        // export.
        var anonymous = fixture.CreateClient();
        var response = await anonymous.GetAsync($"/api/app/sys-dict-datas/get-list-as-excel-file?downloadToken={token}&dictType={code}");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // MiniExcel reads the first row as headers and yields one dictionary per data row keyed by
        // column name. The export includes all 3 items, the disabled one as well.
        var rows = (await response.Content.ReadAsStreamAsync()).Query(useHeaderRow: true).Cast<IDictionary<string, object>>().ToList();
        Assert.Equal(3, rows.Count);
        Assert.All(rows, r => Assert.Equal(code, r["SysDictType"]));

        // A token the server never issued gets 401 on the types export endpoint.
        await anonymous.GetJsonAsync($"/api/app/sys-dict-types/get-list-as-excel-file?downloadToken=wrong", HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task Stale_update_is_refused_and_deletes_by_ids_and_filter_remove_rows()
    {
        var (admin, typeId, code) = await CreateTypeWithDataAsync();
        var type = await admin.GetJsonAsync($"/api/app/sys-dict-types/{typeId}/get");
        // The stamp is captured once and reused for both updates.
        var stamp = type.GetProperty("concurrencyStamp").GetString();
        // This update succeeds and replaces the stored stamp. The next call sends the old stamp
        // and is refused with 409 Conflict.
        await admin.PutJsonAsync($"/api/app/sys-dict-types/{typeId}/update", new { dictName = "新", dictType = code, status = "0", concurrencyStamp = stamp });
        await admin.PutJsonAsync($"/api/app/sys-dict-types/{typeId}/update", new { dictName = "旧", dictType = code, status = "0", concurrencyStamp = stamp },
            HttpStatusCode.Conflict);

        // The filter delete removes every item of this type with status 1, which is only the "off"
        // item, leaving 2.
        await admin.DeleteJsonAsync($"/api/app/sys-dict-datas/delete-all?dictType={code}&status=1");
        Assert.Equal(2, (await admin.GetJsonAsync($"/api/app/sys-dict-datas/get-list?sysDictTypeId={typeId}")).GetProperty("totalCount").GetInt32());
        await admin.DeleteJsonAsync($"/api/app/sys-dict-types/delete-by-ids?sysdicttypeIds={typeId}");
        // After delete-by-ids, fetching the type returns 404.
        await admin.GetJsonAsync($"/api/app/sys-dict-types/{typeId}/get", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Callers_without_the_permission_are_refused()
    {
        // A user created without roles: signed in but holding no permissions.
        var user = await fixture.CreateUserAndLoginAsync("noperm_" + Guid.NewGuid().ToString("N")[..6]);
        await user.GetJsonAsync("/api/app/sys-dict-types/get-list", HttpStatusCode.Forbidden);
        await user.PostJsonAsync("/api/app/cache-management/clear-all", null, HttpStatusCode.Forbidden);
        // An anonymous client gets 401. A signed-in user without the permission gets 403.
        await fixture.CreateClient().GetJsonAsync("/api/app/sys-dict-types/get-list", HttpStatusCode.Unauthorized);
        // Any signed-in user may read enabled items.
        await user.GetJsonAsync("/api/app/sys-dict-data-lookup/get-enabled-items?dictType=none");
    }
}
