/*
 * Settings of the AI chat API (configuration section "Ai", or the record saved from the settings
 * page), the known providers with their defaults, and the result of one chat call.
 */
namespace RenraTia.Platform.Ai;

public class AiOptions
{
    public string? Provider { get; set; }
    public bool IsEnabled { get; set; }
    public string? BaseUrl { get; set; }
    public string? ApiKey { get; set; }
    public string? Model { get; set; }
    /// <summary>Comma-separated models tried in turn when the main model fails.</summary>
    public string FallbackModels { get; set; } = string.Empty;
    public double Temperature { get; set; } = 0.7;
    public int? MaxTokens { get; set; }
    public string? SystemPrompt { get; set; }
    public int TimeoutSeconds { get; set; } = 60;

    /// <summary>Enabled, with an address and a model (the provider's defaults count), and a key where the provider needs one.</summary>
    public bool IsConfigured => IsEnabled
                                && !string.IsNullOrWhiteSpace(GetEffectiveBaseUrl())
                                && !string.IsNullOrWhiteSpace(GetEffectiveModel())
                                && (AiProviders.Find(Provider)?.NeedsApiKey == false || !string.IsNullOrWhiteSpace(ApiKey));

    public string GetEffectiveModel()
        => string.IsNullOrWhiteSpace(Model) ? AiProviders.Find(Provider)?.DefaultModel ?? string.Empty : Model.Trim();

    public string? GetEffectiveBaseUrl()
        => string.IsNullOrWhiteSpace(BaseUrl) ? AiProviders.Find(Provider)?.DefaultBaseUrl : BaseUrl.Trim();
}

public record AiProviderInfo(string Key, string? DefaultBaseUrl, string? DefaultModel, bool NeedsApiKey);

/// <summary>Providers speaking the OpenAI-style chat-completions API.</summary>
public static class AiProviders
{
    public static readonly IReadOnlyList<AiProviderInfo> All =
    [
        new("openai", "https://api.openai.com/v1", "gpt-4o-mini", true),
        new("deepseek", "https://api.deepseek.com/v1", "deepseek-chat", true),
        new("qwen", "https://dashscope.aliyuncs.com/compatible-mode/v1", "qwen-plus", true),
        new("moonshot", "https://api.moonshot.cn/v1", "moonshot-v1-8k", true),
        new("ollama", "http://localhost:11434/v1", "qwen2.5", false),
        new("custom", null, null, true)
    ];

    public static AiProviderInfo? Find(string? key) => All.FirstOrDefault(p => p.Key == key);
}

public class AiChatResult
{
    public bool Success { get; set; }
    public string? Model { get; set; }
    public string? Content { get; set; }
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public int TotalTokens { get; set; }
    public long LatencyMs { get; set; }
    public string? Error { get; set; }
}
