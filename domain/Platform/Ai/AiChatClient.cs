/*
 * Client of the OpenAI-style chat-completions API: POST {BaseUrl}/chat/completions with a bearer
 * key, the configured system prompt before the caller's, then the user prompt. The effective model
 * is tried first, then each fallback model while calls fail. Failures come back as a result with
 * Success false and the API's error message, never as an exception.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Ai;

public class AiChatClient : ITransientDependency
{
    /// <summary>
    /// One client is shared by all calls. Its own timeout is disabled so that the per-call token
    /// alone limits a request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Null properties are left out of the request body.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public virtual async Task<AiChatResult> ChatAsync(AiOptions options, string systemPrompt, string prompt)
    {
        // Model order: the effective model, then the comma-separated fallbacks, trimmed, with
        // blanks dropped and duplicates removed keeping the first. "m1" with fallbacks "m2, m1,,"
        // gives m1 then m2.
        var models = new[] { options.GetEffectiveModel() }
            .Concat(options.FallbackModels.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            .Distinct();
        // The list always holds at least the effective model, so the loop runs at least once. When
        // every model fails, the last attempt's error is returned.
        AiChatResult result = null!;
        foreach (var model in models)
        {
            result = await ChatOnceAsync(options, model, systemPrompt, prompt);
            if (result.Success)
            {
                break;
            }
        }
        return result;
    }

    private static async Task<AiChatResult> ChatOnceAsync(AiOptions options, string model, string systemPrompt, string prompt)
    {
        var result = new AiChatResult { Model = model };
        var watch = Stopwatch.StartNew();
        try
        {
            var messages = new List<object>();
            // The configured system prompt is added only when it is not blank; the caller's system
            // prompt is always added.
            if (!string.IsNullOrWhiteSpace(options.SystemPrompt))
            {
                messages.Add(new { role = "system", content = options.SystemPrompt });
            }
            messages.Add(new { role = "system", content = systemPrompt });
            messages.Add(new { role = "user", content = prompt });

            // A non-positive setting means 60 seconds. The token covers both sending the request
            // and reading the body.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(options.TimeoutSeconds > 0 ? options.TimeoutSeconds : 60));
            using var request = new HttpRequestMessage(HttpMethod.Post, options.GetEffectiveBaseUrl()!.TrimEnd('/') + "/chat/completions")
            {
                Content = JsonContent.Create(new { model, messages, temperature = options.Temperature, max_tokens = options.MaxTokens }, options: JsonOptions)
            };
            // With a blank key, no Authorization header is sent.
            if (!string.IsNullOrWhiteSpace(options.ApiKey))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.ApiKey);
            }

            using var response = await Http.SendAsync(request, timeout.Token);
            var body = await response.Content.ReadAsStringAsync(timeout.Token);
            if (!response.IsSuccessStatusCode)
            {
                string? message;
                // The error text comes from error.message in the body. A body that is not JSON, or
                // lacks that path, falls back to the reason phrase, e.g. "HTTP 429: Too Many
                // Requests".
                try
                {
                    message = JsonDocument.Parse(body).RootElement.GetProperty("error").GetProperty("message").GetString();
                }
                catch (Exception)
                {
                    message = response.ReasonPhrase;
                }
                result.Error = $"HTTP {(int)response.StatusCode}: {message}";
                return result;
            }

            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            // The text comes from the first choice. A missing element throws and ends up in the
            // catch below as a failure.
            result.Content = root.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
            // The model named in the answer replaces the requested one.
            result.Model = root.TryGetProperty("model", out var answeredModel) ? answeredModel.GetString() : model;
            if (root.TryGetProperty("usage", out var usage))
            {
                // Once "usage" is present, all three counts must be, or the call is reported as
                // failed even though content was read.
                result.PromptTokens = usage.GetProperty("prompt_tokens").GetInt32();
                result.CompletionTokens = usage.GetProperty("completion_tokens").GetInt32();
                result.TotalTokens = usage.GetProperty("total_tokens").GetInt32();
            }
            result.Success = true;
        }
        catch (Exception ex)
        {
            // Every exception, a timeout included, becomes the result's error text instead of
            // propagating.
            result.Error = ex.Message;
        }
        finally
        {
            // Latency is recorded for failed attempts too.
            result.LatencyMs = watch.ElapsedMilliseconds;
        }
        return result;
    }
}
