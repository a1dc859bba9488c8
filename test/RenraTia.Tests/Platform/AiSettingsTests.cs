/*
 * AI settings: saved over configuration with the key masked, tested against the chat API
 * stand-in (fallback model, wrong key refused), calls counted in the usage statistics.
 */
using System.Net;

namespace RenraTia.Platform.Ai;

[Collection(RenraTiaCollection.Name)]
public class AiSettingsTests(RenraTiaTestFixture fixture)
{
    [Fact]
    public async Task Settings_are_saved_masked_tested_against_the_chat_api_and_counted()
    {
        var admin = await fixture.LoginAsync();
        // Usage is read first so that every later count is compared as a difference.
        var before = await admin.GetJsonAsync("/api/app/ai-settings/get-usage");
        // Testing before any settings are saved is expected to be refused with 403 and
        // AiNotConfigured.
        var refused = await admin.PostJsonAsync("/api/app/ai-settings/test", new { }, HttpStatusCode.Forbidden);
        Assert.Equal("RenraTia:AiNotConfigured", refused.GetProperty("error").GetProperty("code").GetString());
        var providers = await admin.GetJsonAsync("/api/app/ai-settings/get-providers");
        Assert.Contains(providers.EnumerateArray(), p => p.GetProperty("name").GetString() == "通义千问（阿里云百炼）");

        var saved = await admin.PostJsonAsync("/api/app/ai-settings/save", new
        {
            provider = " Custom ", isEnabled = true, baseUrl = "http://localhost:5199/v1", apiKey = "sk-renratia-stand-in",
            model = "no-such-model", fallbackModels = " , stand-in-chat", temperature = 5, timeoutSeconds = 0
        });
        var masked = saved.GetProperty("apiKeyMasked").GetString();
        Assert.NotEqual("sk-renratia-stand-in", masked);
        Assert.True(saved.GetProperty("isConfigured").GetBoolean());
        // The expected answers are a temperature clamped to 2, a timeout of 0 replaced by 60, and
        // the provider trimmed and lower-cased.
        Assert.Equal(2, saved.GetProperty("temperature").GetDouble());
        Assert.Equal(60, saved.GetProperty("timeoutSeconds").GetInt32());
        Assert.Equal("custom", saved.GetProperty("provider").GetString());

        var ok = await admin.PostJsonAsync("/api/app/ai-settings/test", new { });
        Assert.True(ok.GetProperty("success").GetBoolean(), ok.ToString());
        Assert.Equal("OK", ok.GetProperty("content").GetString());
        Assert.Equal("stand-in-chat", ok.GetProperty("model").GetString());

        // Saving the masked key back keeps the real one; a wrong key is refused by the API.
        await admin.PostJsonAsync("/api/app/ai-settings/save", new
        {
            provider = "custom", isEnabled = true, baseUrl = "http://localhost:5199/v1", apiKey = masked, model = "stand-in-chat", temperature = 1, timeoutSeconds = 30
        });
        // A custom prompt is accepted in the test body.
        Assert.True((await admin.PostJsonAsync("/api/app/ai-settings/test", new { prompt = "你好" })).GetProperty("success").GetBoolean());
        await admin.PostJsonAsync("/api/app/ai-settings/save", new
        {
            provider = "custom", isEnabled = true, baseUrl = "http://localhost:5199/v1", apiKey = "sk-wrong", model = "stand-in-chat", temperature = 1, timeoutSeconds = 30
        });
        var wrong = await admin.PostJsonAsync("/api/app/ai-settings/test", new { });
        Assert.False(wrong.GetProperty("success").GetBoolean());
        // The API's refusal comes back as a failed result whose error mentions status 401, not as
        // an HTTP error of this endpoint.
        Assert.Contains("401", wrong.GetProperty("error").GetString());

        var usage = await admin.GetJsonAsync("/api/app/ai-settings/get-usage");
        // The +3 matches the three test calls made after saving. Only the wrong-key call counts as
        // failed.
        Assert.Equal(before.GetProperty("monthCalls").GetInt32() + 3, usage.GetProperty("monthCalls").GetInt32());
        Assert.Equal(before.GetProperty("monthFailedCalls").GetInt32() + 1, usage.GetProperty("monthFailedCalls").GetInt32());
        Assert.True(usage.GetProperty("monthTotalTokens").GetInt32() > before.GetProperty("monthTotalTokens").GetInt32());
        // With onlyFailed, the first recent entry is the wrong-key call, recorded with purpose
        // "test".
        var failed = (await admin.GetJsonAsync("/api/app/ai-settings/get-usage?onlyFailed=true")).GetProperty("recent")[0];
        Assert.Equal("test", failed.GetProperty("purpose").GetString());
        Assert.Contains("401", failed.GetProperty("error").GetString());
    }
}
