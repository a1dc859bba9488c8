/*
 * DTOs and the app service interface of the AI settings page: settings (key masked), providers,
 * test chat and usage statistics.
 */
using Volo.Abp.Application.Services;

namespace RenraTia.Platform.Ai;

/// <summary>
/// This is the read model of the AI settings. It has no field for the full key, only ApiKeyMasked,
/// along with two status flags the write model lacks.
/// </summary>
public class AiSettingsDto
{
    public string? Provider { get; set; }
    public bool IsEnabled { get; set; }
    public string? BaseUrl { get; set; }
    public string? ApiKeyMasked { get; set; }
    public string? Model { get; set; }
    public string? FallbackModels { get; set; }
    public double Temperature { get; set; }
    public int? MaxTokens { get; set; }
    public string? SystemPrompt { get; set; }
    public int TimeoutSeconds { get; set; }
    public bool HasStoredOverride { get; set; }
    public bool IsConfigured { get; set; }
}

/// <summary>
/// This is the write model. Unlike AiSettingsDto, it carries the plain ApiKey and has neither
/// HasStoredOverride nor IsConfigured.
/// </summary>
public class SaveAiSettingsDto
{
    public string? Provider { get; set; }
    public bool IsEnabled { get; set; }
    public string? BaseUrl { get; set; }
    public string? ApiKey { get; set; }
    public string? Model { get; set; }
    public string? FallbackModels { get; set; }
    public double Temperature { get; set; }
    public int? MaxTokens { get; set; }
    public string? SystemPrompt { get; set; }
    public int TimeoutSeconds { get; set; }
}

/// <summary>
/// One entry in the list returned by GetProvidersAsync. Key and Name are non-null, while both
/// defaults are nullable.
/// </summary>
public class AiProviderDto
{
    public string Key { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? DefaultBaseUrl { get; set; }
    public string? DefaultModel { get; set; }
    public bool NeedsApiKey { get; set; }
}

/// <summary>
/// Input of TestAsync. It has its own nullable SystemPrompt, separate from the one in the saved
/// settings.
/// </summary>
public class AiChatTestDto
{
    public string? Prompt { get; set; }
    public string? SystemPrompt { get; set; }
}

/// <summary>
/// Result of TestAsync: Content and Model on success, Error otherwise, plus LatencyMs as a long
/// count of milliseconds.
/// </summary>
public class AiChatTestResultDto
{
    public bool Success { get; set; }
    public string? Content { get; set; }
    public string? Model { get; set; }
    public long LatencyMs { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// The counters are ints, and MonthTotalTokens is a single int total for the month. Recent starts
/// as an empty list rather than null.
/// </summary>
public class AiUsageStatsDto
{
    public int TodayCalls { get; set; }
    public int MonthCalls { get; set; }
    public int MonthFailedCalls { get; set; }
    public int MonthTotalTokens { get; set; }
    public List<AiInvocationDto> Recent { get; set; } = [];
}

/// <summary>
/// One call record with its prompt, completion, token total, duration in milliseconds, outcome and
/// creation time.
/// </summary>
public class AiInvocationDto
{
    public Guid Id { get; set; }
    public string? Provider { get; set; }
    public string? Model { get; set; }
    public string? Purpose { get; set; }
    public string? UserName { get; set; }
    public string? Prompt { get; set; }
    public string? Completion { get; set; }
    public int TotalTokens { get; set; }
    public long DurationMs { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
    public DateTime CreationTime { get; set; }
}

public interface IAiSettingsAppService : IApplicationService
{
    Task<AiSettingsDto> GetAsync();
    Task<AiSettingsDto> SaveAsync(SaveAiSettingsDto input);
    Task<List<AiProviderDto>> GetProvidersAsync();
    Task<AiChatTestResultDto> TestAsync(AiChatTestDto input);
    /// <summary>
    /// onlyFailed is optional and defaults to false.
    /// </summary>
    Task<AiUsageStatsDto> GetUsageAsync(bool onlyFailed = false);
}
