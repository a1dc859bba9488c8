/*
 * Entry domains over HTTP: hosts normalized and bound once, updates, entry links, the resolver's
 * answers for a bound, a disabled and an unknown host, and deletion.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.TenantManagement;
using static RenraTia.TestHttp;

namespace RenraTia.MultiTenancy;

[Collection(RenraTiaCollection.Name)]
public class TenantDomainTests(RenraTiaTestFixture fixture)
{

    [Fact]
    public async Task Domains_are_bound_once_listed_as_entry_links_resolved_to_their_tenant_and_deleted()
    {
        var admin = await fixture.LoginAsync();
        var tag = Guid.NewGuid().ToString("N")[..8];
        // The tenant row is inserted with autoSave inside its own unit of work, so it is committed
        // before the HTTP calls look it up.
        var tenantId = await fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<ITenantRepository>().InsertAsync(await sp.GetRequiredService<ITenantManager>().CreateAsync("domain" + tag), autoSave: true)).Id);
        // This is the normalized form of the host sent below, once scheme, case, port and path are
        // gone.
        var host = $"www.d{tag}.example.com";

        // The host is sent with a scheme, upper case, a port and a path. The response is expected
        // to hold only the lower-cased host and to name the owning tenant.
        var created = await admin.PostJsonAsync("/api/app/tenant-domain/create",
            new { tenantId, host = $"HTTPS://WWW.D{tag}.Example.com:8443/home", entry = (int)TenantEntryType.Official, isActive = true, isPrimary = true });
        Assert.Equal(host, created.GetProperty("host").GetString());
        Assert.Equal("domain" + tag, created.GetProperty("tenantName").GetString());
        var id = created.GetProperty("id").GetGuid();
        // Binding the same host a second time, even under another entry type, is refused with 403
        // and this code.
        Assert.Equal("RenraTia:040004", Code(await admin.PostJsonAsync("/api/app/tenant-domain/create",
            new { tenantId, host, entry = (int)TenantEntryType.Admin }, HttpStatusCode.Forbidden)));
        // A value that is not a host name is refused with its own code before anything is stored.
        Assert.Equal("RenraTia:040003", Code(await admin.PostJsonAsync("/api/app/tenant-domain/create",
            new { tenantId, host = "not a host!", entry = (int)TenantEntryType.Admin }, HttpStatusCode.Forbidden)));
        // A tenant id that matches no tenant gives a third code, checked with a host that is
        // otherwise new.
        Assert.Equal("RenraTia:040001", Code(await admin.PostJsonAsync("/api/app/tenant-domain/create",
            new { tenantId = Guid.NewGuid(), host = $"x.d{tag}.example.com", entry = (int)TenantEntryType.Admin }, HttpStatusCode.Forbidden)));

        var updated = await admin.PutJsonAsync($"/api/app/tenant-domain/{id}/update",
            new { tenantId, host, entry = (int)TenantEntryType.Official, isActive = true, isPrimary = true, redirectToHost = $"D{tag}.example.com" });
        // The redirect target is normalized like the host: "D{tag}" comes back lower-cased.
        Assert.Equal($"d{tag}.example.com", updated.GetProperty("redirectToHost").GetString());
        // Assert.Single requires exactly one entry link for this tenant. It is the Official entry,
        // expected under the name "官网" and marked bound.
        var link = Assert.Single((await admin.GetJsonAsync($"/api/app/tenant-domain/get-entry-links?tenantId={tenantId}")).EnumerateArray());
        Assert.Equal("官网", link.GetProperty("entryName").GetString());
        Assert.True(link.GetProperty("isBound").GetBoolean());

        // The resolver is handed the host in upper case and still finds the tenant, so lookup does
        // not depend on case.
        var resolved = await fixture.CallAsync<ITenantDomainResolver, TenantDomainResolveResultDto>(r => r.ResolveAsync(host.ToUpperInvariant()));
        Assert.True(resolved.Found);
        Assert.Equal(tenantId, resolved.TenantId);
        Assert.Equal($"d{tag}.example.com", resolved.RedirectToHost);
        await admin.PostJsonAsync($"/api/app/tenant-domain/{id}/set-active?isActive=false");
        // A deactivated binding is still matched but reported as "disabled" rather than as
        // unknown.
        Assert.Equal("disabled", (await fixture.CallAsync<ITenantDomainResolver, TenantDomainResolveResultDto>(r => r.ResolveAsync(host))).Reason);
        // A subdomain of the bound host is "not-bound", so matching is on the whole host and not
        // on a suffix.
        Assert.Equal("not-bound", (await fixture.CallAsync<ITenantDomainResolver, TenantDomainResolveResultDto>(r => r.ResolveAsync("nobody." + host))).Reason);

        await admin.DeleteJsonAsync($"/api/app/tenant-domain/{id}/delete");
        // After deletion, get answers 404 and the tenant's list is empty; the tenant row itself is
        // left in place.
        await admin.GetJsonAsync($"/api/app/tenant-domain/{id}/get", HttpStatusCode.NotFound);
        Assert.Empty((await admin.GetJsonAsync($"/api/app/tenant-domain/get-list?tenantId={tenantId}")).EnumerateArray());
    }
}
