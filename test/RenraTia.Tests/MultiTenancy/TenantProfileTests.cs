/*
 * Tenant profiles over HTTP: a provisioned, subscribed tenant's derived modes taken over by
 * recalculation, its brand changed (cached in Redis) and read back after the cache is invalidated,
 * the audit trail, list and overview, and an unknown tenant.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using RenraTia.Branding;
using StackExchange.Redis;

namespace RenraTia.MultiTenancy;

[Collection(RenraTiaCollection.Name)]
public class TenantProfileTests(RenraTiaTestFixture fixture)
{
    [Fact]
    public async Task The_brand_is_changed_and_read_back_after_the_cache_is_invalidated_and_modes_are_recalculated()
    {
        var admin = await fixture.LoginAsync();
        // The tenant gets its own database and its domains. The finally block removes the record
        // and drops that database whatever fails in between.
        var tenant = await TenantDatabases.ProvisionAsync(admin, createDomains: true);
        try
        {
            // Deriving the edition code from the slug keeps it unique per run.
            var edition = await admin.PostJsonAsync("/api/app/editions/create", new { code = "p" + tenant.Slug, name = "标准版" });
            await admin.PostJsonAsync("/api/app/tenant-subscriptions/save", new { tenantId = tenant.Id, editionId = edition.GetProperty("id").GetGuid(), startTime = DateTime.Now });

            // Before recalculation the stored modes differ from those derived from the tenant's
            // setup: a dedicated database on the same server and a platform subdomain. So
            // modesConsistent is false, and the lifecycle name is not yet the one read at the end.
            var profile = await admin.GetJsonAsync($"/api/app/tenant-profile/{tenant.Id}/get");
            Assert.Equal("未订阅", profile.GetProperty("lifecycleName").GetString());
            Assert.Equal((int)TenantIsolationMode.DedicatedSameServer, profile.GetProperty("derivedIsolationMode").GetInt32());
            Assert.Equal((int)TenantDomainMode.PlatformSubdomain, profile.GetProperty("derivedDomainMode").GetInt32());
            Assert.False(profile.GetProperty("modesConsistent").GetBoolean());
            var recalculated = await admin.PostJsonAsync($"/api/app/tenant-profile/recalculate-modes?tenantId={tenant.Id}");
            // Recalculation reports the new isolation and domain modes joined by a slash in
            // brandNameAfter.
            Assert.Equal("DedicatedSameServer/PlatformSubdomain", recalculated.GetProperty("brandNameAfter").GetString());

            var updated = await admin.PutJsonAsync($"/api/app/tenant-profile/update?tenantId={tenant.Id}",
                new { brandName = " North ", brandDisplayName = "北校", hidePlatformBrand = true });
            Assert.True(updated.GetProperty("brandCacheWritten").GetBoolean());
            var redis = fixture.Services.GetRequiredService<IConnectionMultiplexer>().GetDatabase();
            // The key is built from the "RenraTia:" prefix and the tenant id, the key the update
            // is expected to have written.
            var brandKey = TenantBrandCacheKey.PhysicalBrandKey("RenraTia:", tenant.Id);
            Assert.Equal("North", (string?)await redis.StringGetAsync(brandKey));

            var invalidated = await admin.PostJsonAsync($"/api/app/tenant-profile/invalidate-cache?tenantId={tenant.Id}");
            // Invalidation removes two brand keys, one of them the physical key checked here and
            // after.
            Assert.Equal(2, invalidated.GetProperty("brandKeysRemoved").GetInt32());
            Assert.False(await redis.KeyExistsAsync(brandKey));

            // With the cache emptied, this read has to come from the stored profile.
            // effectiveBrandName takes the display name.
            profile = await admin.GetJsonAsync($"/api/app/tenant-profile/{tenant.Id}/get");
            Assert.Equal("North", profile.GetProperty("brandName").GetString());
            Assert.Equal("北校", profile.GetProperty("effectiveBrandName").GetString());
            Assert.True(profile.GetProperty("hidePlatformBrand").GetBoolean());
            Assert.True(profile.GetProperty("modesConsistent").GetBoolean());
            Assert.Equal("运营中", profile.GetProperty("lifecycleName").GetString());
            // Recent audits are listed newest first: the invalidation, the brand update, and the
            // isolation switch recorded by recalculation.
            Assert.Equal(["InvalidateCache", "UpdateBrand", "SwitchIsolation"],
                profile.GetProperty("recentAudits").EnumerateArray().Select(a => a.GetProperty("action").GetString()));

            Assert.Contains((await admin.GetJsonAsync("/api/app/tenant-profile/get-list")).EnumerateArray(), p => p.GetProperty("tenantId").GetGuid() == tenant.Id);
            // Only a lower bound is checked, because other tenants may also count as dedicated on
            // the same server.
            Assert.True((await admin.GetJsonAsync("/api/app/tenant-profile/get-overview")).GetProperty("dedicatedSameServerCount").GetInt32() >= 1);
        }
        finally
        {
            await TenantDatabases.RemoveAsync(fixture, admin, tenant);
        }
        // A random Guid names no tenant, so the profile read is refused with 403 and this error
        // code.
        var unknown = await admin.GetJsonAsync($"/api/app/tenant-profile/{Guid.NewGuid()}/get", HttpStatusCode.Forbidden);
        Assert.Equal("RenraTia:060001", unknown.GetProperty("error").GetProperty("code").GetString());
    }
}
