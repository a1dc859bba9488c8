/*
 * Languages and localization texts over HTTP: language CRUD and its rules, browsing, overriding,
 * resetting, importing and exporting texts, and what an override does to the app services' texts.
 */
using System.Net;

namespace RenraTia.Localization;

/// <summary>
/// Exercises the language and localization-text endpoints over HTTP with clients from the shared
/// collection fixture. Two helpers carry most calls: CreateLanguageAsync posts a language using the
/// culture name as display name and returns its Guid, and ErrorMessageAsync issues a GET that must
/// answer Forbidden and returns the error message. Each test works on culture names that no other
/// test here uses, since the database and its languages are shared. A get-texts request for the
/// unknown resource "Nope" serves as a probe: its error message is itself a localized text, so
/// overriding that key shows up in the app service's own error until the override is reset.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class LocalizationTests(RenraTiaTestFixture fixture)
{
    /// <summary>
    /// Base path shared by every localization-text request.
    /// </summary>
    private const string Texts = "/api/app/localization-text";
    /// <summary>
    /// The message the probe returns when no override for its key is in effect, for the admin
    /// client and for the Japanese client alike.
    /// </summary>
    private const string InvalidResourceText = "无效的本地化资源名称";

    private static async Task<Guid> CreateLanguageAsync(HttpClient admin, string cultureName, bool isEnabled = true)
        => (await admin.PostJsonAsync("/api/app/language/create", new { cultureName, displayName = cultureName, isEnabled })).GetProperty("id").GetGuid();

    private static async Task<string> ErrorMessageAsync(HttpClient client, string url)
        => (await client.GetJsonAsync(url, HttpStatusCode.Forbidden)).GetProperty("error").GetProperty("message").GetString()!;

    [Fact]
    public async Task Languages_are_created_listed_updated_and_deleted()
    {
        var admin = await fixture.LoginAsync();
        // The culture name is padded and stored trimmed, as the list shows; the display name is
        // trimmed the same way on update.
        var id = await CreateLanguageAsync(admin, " fr ", isEnabled: false);

        var updated = await admin.PutJsonAsync($"/api/app/language/{id}/update", new { displayName = " Français ", isEnabled = false });
        Assert.Equal("Français", updated.GetProperty("displayName").GetString());
        var listed = (await admin.GetJsonAsync("/api/app/language/get-list")).EnumerateArray().Single(l => l.GetProperty("id").GetGuid() == id);
        Assert.Equal("fr", listed.GetProperty("cultureName").GetString());

        await admin.DeleteJsonAsync($"/api/app/language/{id}/delete");
        Assert.DoesNotContain((await admin.GetJsonAsync("/api/app/language/get-list")).EnumerateArray(), l => l.GetProperty("id").GetGuid() == id);
    }

    [Fact]
    public async Task One_of_the_last_two_enabled_languages_cannot_be_disabled_or_deleted()
    {
        var admin = await fixture.LoginAsync();
        var de = await CreateLanguageAsync(admin, "de");
        var it = await CreateLanguageAsync(admin, "it");
        // Disables every other enabled language so that only de and it stay enabled, which brings
        // the two-language minimum into play.
        foreach (var other in (await admin.GetJsonAsync("/api/app/language/get-list")).EnumerateArray()
                     .Where(l => l.GetProperty("isEnabled").GetBoolean() && l.GetProperty("id").GetGuid() != de && l.GetProperty("id").GetGuid() != it))
        {
            await admin.PutJsonAsync($"/api/app/language/{other.GetProperty("id").GetGuid()}/update", new { displayName = "x", isEnabled = false });
        }

        var refused = await admin.PutJsonAsync($"/api/app/language/{de}/update", new { displayName = "de", isEnabled = false }, HttpStatusCode.Forbidden);
        Assert.Equal("至少需要保留两种启用的语言", refused.GetProperty("error").GetProperty("message").GetString());
        await admin.DeleteJsonAsync($"/api/app/language/{it}/delete", HttpStatusCode.Forbidden);

        // A third enabled language lifts the minimum, so de can now be disabled.
        await CreateLanguageAsync(admin, "es");
        await admin.PutJsonAsync($"/api/app/language/{de}/update", new { displayName = "de", isEnabled = false });
    }

    [Fact]
    public async Task Invalid_or_taken_names_are_refused()
    {
        var admin = await fixture.LoginAsync();
        await CreateLanguageAsync(admin, "sv", isEnabled: false);
        // The existing sv is disabled, yet it still counts for the duplicate check.
        var duplicate = await admin.PostJsonAsync("/api/app/language/create", new { cultureName = "sv", displayName = "sv" }, HttpStatusCode.Forbidden);
        Assert.Equal("该语言已存在", duplicate.GetProperty("error").GetProperty("message").GetString());
        var badCulture = await admin.PostJsonAsync("/api/app/language/create", new { cultureName = "no such culture", displayName = "x" }, HttpStatusCode.Forbidden);
        Assert.Equal("RenraTia:Localization:InvalidCultureName", badCulture.GetProperty("error").GetProperty("code").GetString());

        Assert.Equal(InvalidResourceText, await ErrorMessageAsync(admin, $"{Texts}/get-texts?resourceName=Nope&cultureName=zh-Hans"));
        Assert.Equal("无效的语言文化名称", await ErrorMessageAsync(admin, $"{Texts}/get-coverage?resourceName=RenraTia&cultureName=no%20such%20culture"));
        // A body that is not JSON makes the import answer Forbidden.
        await admin.PostJsonAsync($"{Texts}/import", new { resourceName = "RenraTia", cultureName = "sv", json = "not json" }, HttpStatusCode.Forbidden);
    }

    [Fact]
    public async Task An_override_changes_the_app_services_texts_until_it_is_reset()
    {
        var admin = await fixture.LoginAsync();
        await CreateLanguageAsync(admin, "ja");
        var failing = $"{Texts}/get-texts?resourceName=Nope&cultureName=zh-Hans";
        // A query fragment appended to the text URLs; the key is the one behind the probe's error
        // message, so overriding it changes that message.
        const string key = "name=RenraTia:Localization:InvalidResourceName";

        await admin.PostJsonAsync($"{Texts}/save?resourceName=RenraTia&cultureName=zh-Hans&{key}", new { value = "资源不存在" });
        await admin.PostJsonAsync($"{Texts}/save?resourceName=RenraTia&cultureName=ja&{key}", new { value = "リソース名が無効です" });
        // The admin client sends no Accept-Language and gets the zh-Hans override, so its requests
        // resolve to zh-Hans.
        Assert.Equal("资源不存在", await ErrorMessageAsync(admin, failing));
        Assert.True((await admin.GetJsonAsync($"{Texts}/get?resourceName=RenraTia&cultureName=zh-Hans&{key}")).GetProperty("isOverridden").GetBoolean());

        var japanese = await fixture.LoginAsync();
        // A second client that asks for ja receives the ja override for the same key.
        japanese.DefaultRequestHeaders.AcceptLanguage.ParseAdd("ja");
        Assert.Equal("リソース名が無効です", await ErrorMessageAsync(japanese, failing));

        await admin.PostJsonAsync($"{Texts}/reset?resourceName=RenraTia&cultureName=zh-Hans&{key}", null);
        Assert.Equal(InvalidResourceText, await ErrorMessageAsync(admin, failing));
        await admin.PostJsonAsync($"{Texts}/reset?resourceName=RenraTia&cultureName=ja&{key}", null);
        Assert.Equal(InvalidResourceText, await ErrorMessageAsync(japanese, failing));
    }

    [Fact]
    public async Task Texts_are_paged_filtered_and_counted_against_the_file_texts()
    {
        var admin = await fixture.LoginAsync();
        Assert.Contains("RenraTia", (await admin.GetJsonAsync($"{Texts}/get-resources")).EnumerateArray().Select(r => r.GetString()));
        // The only override for ko in this test, so it alone drives the counts and coverage below.
        await admin.PostJsonAsync($"{Texts}/save?resourceName=RenraTia&cultureName=ko&name=Cron:Weekday.6", new { value = "토요일" });

        // The filter matches seven weekday keys; skipping five with a page of five leaves the last
        // two, which shows the list is ordered by name.
        var page = await admin.GetJsonAsync($"{Texts}/get-texts?resourceName=RenraTia&cultureName=ko&filter=Cron:Weekday.&skipCount=5&maxResultCount=5");
        Assert.Equal(7, page.GetProperty("totalCount").GetInt32());
        var items = page.GetProperty("items").EnumerateArray().ToList();
        Assert.Equal(["Cron:Weekday.5", "Cron:Weekday.6"], items.Select(i => i.GetProperty("name").GetString()));
        // baseValue keeps the file text while value carries the override, and the item is flagged
        // as overridden.
        Assert.Equal(("周六", "토요일", true), (items[1].GetProperty("baseValue").GetString(), items[1].GetProperty("value").GetString(), items[1].GetProperty("isOverridden").GetBoolean()));
        var notOverridden = await admin.GetJsonAsync($"{Texts}/get-texts?resourceName=RenraTia&cultureName=ko&filter=Cron:Weekday.&onlyNotOverridden=true");
        // Leaving out the overridden key gives 7 - 1 = 6.
        Assert.Equal(6, notOverridden.GetProperty("totalCount").GetInt32());

        var coverage = await admin.GetJsonAsync($"{Texts}/get-coverage?resourceName=RenraTia&cultureName=ko");
        // Export returns every base key, overridden or not, so its count is the number of base
        // keys that coverage is measured against.
        var total = (await admin.PostJsonAsync($"{Texts}/export?resourceName=RenraTia&cultureName=ko")).GetProperty("texts").EnumerateObject().Count();
        // Coverage is overridden keys over base keys as a rounded percentage; with 250 base keys,
        // one override gives 100 / 250 = 0.4.
        Assert.Equal((total, 1, Math.Round(100d / total, 1)), (coverage.GetProperty("totalBaseKeys").GetInt32(),
            coverage.GetProperty("overriddenKeys").GetInt32(), coverage.GetProperty("coveragePercent").GetDouble()));
    }

    [Fact]
    public async Task A_flat_json_map_is_imported_and_exported_back()
    {
        var admin = await fixture.LoginAsync();
        // Of the four entries, the blank value and the whitespace-only key are skipped, so two
        // texts are imported.
        var json = """{"Cron:Custom":"Benutzerdefiniert","Test:New":"Neu","Test:Blank":"","  ":"x"}""";
        Assert.Equal(2, (await admin.PostJsonAsync($"{Texts}/import", new { resourceName = "RenraTia", cultureName = "de-CH", json })).GetInt32());
        // Re-importing an existing key with a new value counts as one.
        Assert.Equal(1, (await admin.PostJsonAsync($"{Texts}/import", new { resourceName = "RenraTia", cultureName = "de-CH", json = """{"Test:New":"Neu!"}""" })).GetInt32());
        // Both case variants count on import, but the filter then finds a single text holding "b",
        // so keys differing only in case end as one text, the later value winning.
        Assert.Equal(2, (await admin.PostJsonAsync($"{Texts}/import", new { resourceName = "RenraTia", cultureName = "de-CH", json = """{"Test:Case":"a","TEST:CASE":"b"}""" })).GetInt32());
        var caseVariants = await admin.GetJsonAsync($"{Texts}/get-texts?resourceName=RenraTia&cultureName=de-CH&filter=Test:Case");
        Assert.Equal("b", caseVariants.GetProperty("items").EnumerateArray().Single().GetProperty("value").GetString());

        var texts = (await admin.PostJsonAsync($"{Texts}/export?resourceName=RenraTia&cultureName=de-CH")).GetProperty("texts");
        Assert.Equal("Benutzerdefiniert", texts.GetProperty("Cron:Custom").GetString());
        Assert.Equal("Neu!", texts.GetProperty("Test:New").GetString());
        // A key never imported still appears in the export with its file text, while the blank
        // entry does not appear.
        Assert.Equal("每天 {0}", texts.GetProperty("Cron:DailyAt").GetString());
        Assert.False(texts.TryGetProperty("Test:Blank", out _));
    }

    [Fact]
    public async Task Anonymous_callers_get_the_runtime_data_but_not_the_texts()
    {
        var admin = await fixture.LoginAsync();
        await CreateLanguageAsync(admin, "nl");
        await admin.PostJsonAsync($"{Texts}/save?resourceName=RenraTia&cultureName=nl&name=Cron:Custom", new { value = "Aangepast" });

        // A client from the fixture that never logs in.
        var anonymous = fixture.CreateClient();
        var runtime = await anonymous.GetJsonAsync($"{Texts}/get-runtime-data");
        Assert.Contains(runtime.GetProperty("languages").EnumerateArray(), l => l.GetProperty("cultureName").GetString() == "nl");
        // Overrides are grouped under a "resource|culture" key and then by text name.
        Assert.Equal("Aangepast", runtime.GetProperty("overrides").GetProperty("RenraTia|nl").GetProperty("Cron:Custom").GetString());
        // The texts themselves need a logged-in user, so this request answers Unauthorized.
        await anonymous.GetJsonAsync($"{Texts}/get-texts?resourceName=RenraTia&cultureName=nl", HttpStatusCode.Unauthorized);
    }
}
