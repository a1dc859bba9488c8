/*
 * Audit and system logs, security settings, field security rules with masking of personal data,
 * saved views and appearance preferences.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using static RenraTia.TestHttp;

namespace RenraTia.Security;

/// <summary>
/// These tests read shared logs and settings, so they filter by a fresh code, a start time or a new
/// user, and they put back the rules and policies they change.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class SecurityAndLogTests(RenraTiaTestFixture fixture)
{

    [Fact]
    public async Task A_failed_request_is_in_the_system_log_and_every_call_in_the_audit_log()
    {
        var admin = await fixture.LoginAsync();
        // A fresh position code. The first create succeeds; the second reuses the code and is
        // refused with 403, and its BusinessException is what the log queries below look for.
        var code = "L" + Guid.NewGuid().ToString("N")[..6];
        await admin.PostJsonAsync("/api/app/positions/create", new { code, name = "日志" });
        // Taken just before the failing call, less one second, so the beginTime filter leaves out
        // warnings from earlier runs.
        var since = DateTime.Now.AddSeconds(-1);
        await admin.PostJsonAsync("/api/app/positions/create", new { code, name = "日志" }, HttpStatusCode.Forbidden);

        // A default JsonElement has ValueKind Undefined, which here means "no row yet";
        // FirstOrDefault on an empty list keeps it that way. The loop polls up to 50 times, 100 ms
        // apart (about five seconds). If nothing arrives, GetProperty below throws on the
        // Undefined element.
        JsonElement row = default;
        for (var i = 0; i < 50 && row.ValueKind == JsonValueKind.Undefined; i++)
        {
            await Task.Delay(100);
            var logs = await admin.GetJsonAsync("/api/app/system-logs/get-list?level=Warning&requestPath=/api/app/positions/create&filterText=BusinessException"
                                                + "&beginTime=" + Uri.EscapeDataString(since.ToString("O")));
            row = logs.GetProperty("items").EnumerateArray().FirstOrDefault();
        }
        Assert.Equal("Volo.Abp.AspNetCore", row.GetProperty("logger").GetString());
        Assert.Equal("Request failed", row.GetProperty("message").GetString());
        // Exactly one system log row shares the failed request's trace id.
        var trace = await admin.GetJsonAsync($"/api/app/system-logs/get-list?traceId={row.GetProperty("traceId").GetString()}&sorting=Level");
        Assert.Equal(1, trace.GetProperty("totalCount").GetInt32());
        var stats = await admin.GetJsonAsync("/api/app/system-logs/get-stats");
        // At least one, not an exact count, because the statistics cover every logged request and
        // not only this one.
        Assert.True(stats.GetProperty("warningCount").GetInt32() >= 1 && stats.GetProperty("affectedRequests").GetInt32() >= 1);

        // hasException keeps only audited calls that threw; the first item must be a failed create
        // with a BusinessException.
        var audits = await admin.GetJsonAsync("/api/app/audit-logs/get-list?filterText=/api/app/positions/create&hasException=true");
        var audit = audits.GetProperty("items")[0];
        Assert.Contains("BusinessException", audit.GetProperty("exceptionMessage").GetString());
        var detail = await admin.GetJsonAsync($"/api/app/audit-logs/{audit.GetProperty("id").GetGuid()}/get");
        // The audit detail names the service method behind the endpoint, CreateAsync.
        Assert.Equal("CreateAsync", detail.GetProperty("actions")[0].GetProperty("methodName").GetString());
        // An id that matches no audit log gives 404.
        await admin.GetJsonAsync($"/api/app/audit-logs/{Guid.NewGuid()}/get", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Security_settings_are_stored_and_out_of_range_values_refused()
    {
        var admin = await fixture.LoginAsync();
        // Mode 2 is stored and read back. Mode 3 is refused with error 010002, so 2 is inside the
        // accepted range and 3 is not.
        await admin.PostJsonAsync("/api/app/security-settings/set-login-captcha-mode?mode=2");
        Assert.Equal(2, (await admin.GetJsonAsync("/api/app/security-settings/get-login-captcha-mode")).GetInt32());
        Assert.Equal("RenraTia:010002", Code(await admin.PostJsonAsync("/api/app/security-settings/set-login-captcha-mode?mode=3", null, HttpStatusCode.Forbidden)));

        // 90 days is the value the policy holds before this test changes it.
        Assert.Equal(90, (await admin.GetJsonAsync("/api/app/security-settings/get-password-policy")).GetProperty("changePeriodDays").GetInt32());
        await admin.PostJsonAsync("/api/app/security-settings/set-password-policy", new { forcePeriodicChange = true, changePeriodDays = 30, forceChangeOnFirstLogin = true });
        var policy = await admin.GetJsonAsync("/api/app/security-settings/get-password-policy");
        Assert.True(policy.GetProperty("forcePeriodicChange").GetBoolean() && policy.GetProperty("forceChangeOnFirstLogin").GetBoolean());
        Assert.Equal(30, policy.GetProperty("changePeriodDays").GetInt32());
        // A period of zero days is refused with error 010003, even with the other fields left out
        // of the request.
        Assert.Equal("RenraTia:010003", Code(await admin.PostJsonAsync("/api/app/security-settings/set-password-policy",
            new { changePeriodDays = 0 }, HttpStatusCode.Forbidden)));

        // Policy 1 makes two-factor sign-in required for admins but not for the plain user signed
        // in below.
        await admin.PostJsonAsync("/api/app/security-settings/set-two-factor-policy?policy=1");
        var status = await admin.GetJsonAsync("/api/app/two-factor/get-status");
        Assert.Equal(1, status.GetProperty("policy").GetInt32());
        Assert.True(status.GetProperty("required").GetBoolean()); // admins must use two-factor sign-in
        Assert.False((await (await fixture.CreateUserAndLoginAsync("p" + Guid.NewGuid().ToString("N")[..8]))
            .GetJsonAsync("/api/app/two-factor/get-status")).GetProperty("required").GetBoolean());
        // Policy 5 is refused with 010001. The policy is then set back to 0, so the admin
        // requirement does not outlast the test.
        Assert.Equal("RenraTia:010001", Code(await admin.PostJsonAsync("/api/app/security-settings/set-two-factor-policy?policy=5", null, HttpStatusCode.Forbidden)));
        await admin.PostJsonAsync("/api/app/security-settings/set-two-factor-policy?policy=0");
    }

    [Fact]
    public async Task Field_rules_hide_a_field_from_a_role_and_personal_data_is_masked_without_the_plain_view_permission()
    {
        var admin = await fixture.LoginAsync();
        var role = "t" + Guid.NewGuid().ToString("N")[..6];
        await admin.PostJsonAsync("/api/identity/roles", new { name = role });
        // Hides Student.Phone from the new role while still letting that role edit the field.
        var rule = new { entityName = "Student", fieldName = "Phone", roleName = role, allowView = false, allowEdit = true, isEnabled = true };
        // One unknown field (Salary) refuses the whole save with FieldSecurityUnknownField, even
        // though the other rule is valid.
        Assert.Equal("RenraTia:FieldSecurityUnknownField", Code(await admin.PostJsonAsync("/api/app/field-security-rule/save",
            new { rules = new object[] { rule, new { entityName = "Student", fieldName = "Salary", roleName = role } } }, HttpStatusCode.Forbidden)));
        // " student" and "PHONE" count as duplicates of Student and Phone, so matching ignores
        // case and surrounding spaces, and the save is refused as a duplicate.
        Assert.Equal("RenraTia:FieldSecurityDuplicateRule", Code(await admin.PostJsonAsync("/api/app/field-security-rule/save",
            new { rules = new object[] { rule, new { entityName = " student", fieldName = "PHONE", roleName = role } } }, HttpStatusCode.Forbidden)));
        // A rule with empty entity, field and role is dropped rather than refused, which is why
        // only one rule is read back.
        await admin.PostJsonAsync("/api/app/field-security-rule/save", new { rules = new object[] { rule, new { entityName = "", fieldName = "", roleName = "" } } });
        var saved = await admin.GetJsonAsync("/api/app/field-security-rule/get");
        Assert.Single(saved.GetProperty("rules").EnumerateArray());
        Assert.Contains(role, saved.GetProperty("roles").EnumerateArray().Select(x => x.GetString()));
        // The field catalogue covers entities beyond Student, such as Guardian.
        Assert.Contains(saved.GetProperty("fields").EnumerateArray(), f => f.GetProperty("entity").GetString() == "Guardian");

        // A principal in the new role; the checks below run as this principal.
        var teacher = RenraTiaTestFixture.CreatePrincipal(Guid.NewGuid(), "teacher", null, role);
        var (view, edit, plain, phone) = await fixture.WithUnitOfWorkAsync(async sp =>
        {
            var fields = sp.GetRequiredService<IFieldSecurityEvaluator>();
            var protector = sp.GetRequiredService<ISensitiveDataProtector>();
            // CanEditAsync is given lowercase names and still matches the rule.
            return (await fields.CanViewAsync("Student", "Phone"), await fields.CanEditAsync("student", "phone"),
                await protector.CanViewPlainAsync(), await protector.PhoneAsync("13812345678"));
        }, teacher);
        // The phone is masked because the role lacks the plain-view permission: 13812345678 keeps
        // its first three and last four digits, giving 138****5678.
        Assert.Equal((false, true, false, "138****5678"), (view, edit, plain, phone));
        // Without a principal argument, the same checks find the field visible and return the
        // email unmasked.
        var adminView = await fixture.WithUnitOfWorkAsync(async sp => (await sp.GetRequiredService<IFieldSecurityEvaluator>().CanViewAsync("Student", "Phone"),
            await sp.GetRequiredService<ISensitiveDataProtector>().EmailAsync("li@example.com")));
        Assert.Equal((true, "li@example.com"), adminView);
        // Saving an empty list removes all rules, including the one made here.
        await admin.PostJsonAsync("/api/app/field-security-rule/save", new { rules = Array.Empty<object>() });
    }

    [Fact]
    public void The_masker_keeps_only_the_edges_of_each_kind_of_personal_data()
    {
        // Email keeps the first character of the local part and adds four stars, so "zhang"
        // becomes z****. A two-character name keeps only its first character.
        Assert.Equal("z****@example.com", SensitiveDataMasker.Email("zhang@example.com"));
        Assert.Equal("张*", SensitiveDataMasker.Name("张三"));
        // An 18-character ID keeps its first six and last four characters around eight stars. Auto
        // picks the kind from the shape: with a trailing X it is still an ID, 11 digits are a
        // phone, and other text such as eight letters keeps two at each end around four stars.
        Assert.Equal("110101********1234", SensitiveDataMasker.IdCard("110101199001011234"));
        Assert.Equal("110101********123X", SensitiveDataMasker.Auto("11010119900101123X"));
        Assert.Equal("138****5678", SensitiveDataMasker.Auto("13812345678"));
        Assert.Equal("ab****gh", SensitiveDataMasker.Auto("abcdefgh"));
        // A null phone gives null rather than a mask.
        Assert.Null(SensitiveDataMasker.Phone(null));
    }

    [Fact]
    public async Task Saved_views_are_upserted_per_user_and_page_and_one_is_the_default()
    {
        var user = await fixture.CreateUserAndLoginAsync("sv" + Guid.NewGuid().ToString("N")[..8]);
        // The padded name is trimmed, so the next save with the same name on the same page updates
        // this view, changing its query string to a=2, instead of adding a second view.
        var first = await user.PostJsonAsync("/api/app/saved-view/save", new { pageKey = "students", name = " 本月 ", queryString = "a=1" });
        await user.PostJsonAsync("/api/app/saved-view/save", new { pageKey = "students", name = "本月", queryString = "a=2" });
        var second = await user.PostJsonAsync("/api/app/saved-view/save", new { pageKey = "students", name = "全部" });
        // Setting the second view as default clears the first one's default flag.
        await user.PostJsonAsync($"/api/app/saved-view/{first.GetProperty("id").GetGuid()}/set-default");
        await user.PostJsonAsync($"/api/app/saved-view/{second.GetProperty("id").GetGuid()}/set-default");
        var views = await user.GetJsonAsync("/api/app/saved-view/get-list?pageKey=students");
        // Two views remain: the one saved without a query string is the default and has null, and
        // the updated view is not the default.
        Assert.Equal([("全部", true, null), ("本月", false, "a=2")], views.EnumerateArray()
            .Select(v => (v.GetProperty("name").GetString(), v.GetProperty("isDefault").GetBoolean(), v.GetProperty("queryString").GetString())));

        var other = await fixture.CreateUserAndLoginAsync("sv" + Guid.NewGuid().ToString("N")[..8]);
        // Views are per user. A second user lists none on the same page, and deleting the first
        // user's view gives SavedViewNotFound, not a permission error.
        Assert.Empty((await other.GetJsonAsync("/api/app/saved-view/get-list?pageKey=students")).EnumerateArray());
        Assert.Equal("RenraTia:SavedViewNotFound", Code(await other.DeleteJsonAsync($"/api/app/saved-view/{first.GetProperty("id").GetGuid()}/delete", HttpStatusCode.Forbidden)));
        // Thirty saves succeed and the thirty-first is refused with SavedViewLimitReached.
        for (var i = 0; i < 30; i++)
        {
            await other.PostJsonAsync("/api/app/saved-view/save", new { pageKey = "p", name = "v" + i });
        }
        Assert.Equal("RenraTia:SavedViewLimitReached", Code(await other.PostJsonAsync("/api/app/saved-view/save", new { pageKey = "p", name = "v30" }, HttpStatusCode.Forbidden)));
        await user.DeleteJsonAsync($"/api/app/saved-view/{first.GetProperty("id").GetGuid()}/delete");
        // Deleting one of the two views leaves one.
        Assert.Single((await user.GetJsonAsync("/api/app/saved-view/get-list?pageKey=students")).EnumerateArray());
    }

    [Fact]
    public async Task Appearance_preferences_are_normalized_and_kept_per_user()
    {
        var user = await fixture.CreateUserAndLoginAsync("ui" + Guid.NewGuid().ToString("N")[..8]);
        // " DARK " is trimmed and lowercased to dark. The accent "pink" is not accepted and comes
        // back as "blue".
        var updated = await user.PutJsonAsync("/api/app/ui-preference/update",
            new { themeMode = " DARK ", accent = "pink", radius = "round", fontScale = "lg", density = "compact" });
        Assert.Equal("dark", updated.GetProperty("themeMode").GetString());
        Assert.Equal("blue", updated.GetProperty("accent").GetString());
        var read = await user.GetJsonAsync("/api/app/ui-preference/get");
        // The stored preferences read back as exactly the JSON the update returned.
        Assert.Equal(updated.GetRawText(), read.GetRawText());
        var admin = await fixture.LoginAsync();
        // A different user's theme still reads "auto", so one user's choice does not reach
        // another.
        Assert.Equal("auto", (await admin.GetJsonAsync("/api/app/ui-preference/get")).GetProperty("themeMode").GetString());
    }
}
