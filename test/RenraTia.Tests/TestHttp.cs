/*
 * Small HTTP helpers for the tests: JSON calls that assert the status and read the body.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RenraTia;

/// <summary>
/// Wraps HttpClient calls for the tests so each one sends an optional JSON body, asserts the status
/// code the caller expects and hands back the parsed response. SendJsonAsync does all of the work,
/// and the Get, Post, Put and Delete methods only fix the HTTP method and leave out the body where
/// it has none. Error responses are read the same way, and Code and Message then pull fields out of
/// the error object nested in them. The assertion message carries the method, the URL, both status
/// codes and the raw body, so a failing test shows what the server replied.
/// </summary>
public static class TestHttp
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static Guid Id(JsonElement e) => e.GetProperty("id").GetGuid();

    public static string Code(JsonElement error) => error.GetProperty("error").GetProperty("code").GetString()!;

    public static string Message(JsonElement error) => error.GetProperty("error").GetProperty("message").GetString()!;

    public static async Task<JsonElement> SendJsonAsync(this HttpClient client, HttpMethod method, string url, object? body = null,
        HttpStatusCode expected = HttpStatusCode.OK)
    {
        using var request = new HttpRequestMessage(method, url);
        if (body != null)
        {
            request.Content = JsonContent.Create(body);
        }
        var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{method} {url}: expected {expected}, got {response.StatusCode}: {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    public static Task<JsonElement> GetJsonAsync(this HttpClient client, string url, HttpStatusCode expected = HttpStatusCode.OK)
        => client.SendJsonAsync(HttpMethod.Get, url, null, expected);

    public static Task<JsonElement> PostJsonAsync(this HttpClient client, string url, object? body = null, HttpStatusCode expected = HttpStatusCode.OK)
        => client.SendJsonAsync(HttpMethod.Post, url, body, expected);

    public static Task<JsonElement> PutJsonAsync(this HttpClient client, string url, object? body = null, HttpStatusCode expected = HttpStatusCode.OK)
        => client.SendJsonAsync(HttpMethod.Put, url, body, expected);

    public static Task<JsonElement> DeleteJsonAsync(this HttpClient client, string url, HttpStatusCode expected = HttpStatusCode.OK)
        => client.SendJsonAsync(HttpMethod.Delete, url, null, expected);
}
