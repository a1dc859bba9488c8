/*
 * Tenant code settings over HTTP: defaults with their preview, a new format given to new tenants,
 * and automatic codes switched off.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Data;
using Volo.Abp.TenantManagement;

namespace RenraTia.MultiTenancy;

/// <summary>
/// Tests in one xUnit collection share this fixture and never run in parallel, so settings changed
/// here are seen by later tests until the finally block puts them back.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class TenantCodeSettingsTests(RenraTiaTestFixture fixture)
{
    /// <summary>
    /// Creates a tenant named with eight hex characters of a new Guid and lets TenantCodeAssigner
    /// decide its code. Returns the Code extra property, which is null when no code was assigned.
    /// </summary>
    private Task<string?> CodeOfNewTenantAsync() => fixture.WithUnitOfWorkAsync(async sp =>
    {
        var tenant = await sp.GetRequiredService<ITenantManager>().CreateAsync("code" + Guid.NewGuid().ToString("N")[..8]);
        await sp.GetRequiredService<TenantCodeAssigner>().EnsureCodeAsync(tenant);
        return tenant.GetProperty<string>("Code");
    });

    [Fact]
    public async Task Code_settings_are_read_with_a_preview_and_new_tenants_get_codes_by_them()
    {
        var admin = await fixture.LoginAsync();
        var defaults = await admin.GetJsonAsync("/api/app/tenant-code-settings/get");
        Assert.True(defaults.GetProperty("autoGenerate").GetBoolean());
        // The preview is prefix, then region code, then a four-digit sequence. With the "LN" and
        // "49" restored below, it reads "LN490001".
        Assert.Equal("LN490001", defaults.GetProperty("preview").GetString());
        try
        {
            // The prefix is sent in lower case and expected back in upper case, so the preview
            // becomes "AB" + "10" + "0001".
            await admin.PostJsonAsync("/api/app/tenant-code-settings/set", new { autoGenerate = true, prefix = "ab", regionCode = "10" });
            var saved = await admin.GetJsonAsync("/api/app/tenant-code-settings/get");
            Assert.Equal("AB", saved.GetProperty("prefix").GetString());
            Assert.Equal("AB100001", saved.GetProperty("preview").GetString());
            // Only "AB10" and four digits are pinned, because the new tenant's sequence number is
            // not necessarily 0001.
            Assert.Matches(@"^AB10\d{4}$", await CodeOfNewTenantAsync());

            await admin.PostJsonAsync("/api/app/tenant-code-settings/set", new { autoGenerate = false, prefix = "AB", regionCode = "10" });
            Assert.Null(await CodeOfNewTenantAsync());
        }
        finally
        {
            // Restoring "LN" and "49" matters because the provisioning test expects codes matching
            // LN49 followed by four digits.
            await admin.PostJsonAsync("/api/app/tenant-code-settings/set", new { autoGenerate = true, prefix = "LN", regionCode = "49" });
        }
    }
}
