/*
 * Serves the admin screens for the model provider: reading and saving settings, listing known
 * providers, sending a test chat, and reading usage statistics. Settings come from
 * AiSettingsStore, where a stored record takes precedence over configured options. SaveAsync
 * normalizes the input, stores it, then re-reads through GetAsync so the caller gets the same
 * masked shape as a plain read. TestAsync sends one chat through AiChatClient and logs it through
 * AiInvocationRecorder, whose rows GetUsageAsync later counts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Localization;
using RenraTia.Permissions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;

namespace RenraTia.Platform.Ai;

/// <summary>
/// AI 大模型设置应用服务的实现。
/// </summary>
[Authorize(RenraTiaPermissions.AiSettings.Default)]
public class AiSettingsAppService : RenraTiaAppService, IAiSettingsAppService
{
    private readonly AiSettingsStore _settingsStore;
    private readonly AiChatClient _client;
    private readonly AiInvocationRecorder _recorder;
    private readonly IAsyncQueryableExecuter _asyncExecuter;
    private readonly IStringLocalizer<RenraTiaResource> _localizer;

    public AiSettingsAppService(
        AiSettingsStore settingsStore,
        AiChatClient client,
        AiInvocationRecorder recorder,
        IAsyncQueryableExecuter asyncExecuter,
        IStringLocalizer<RenraTiaResource> localizer)
    {
        _settingsStore = settingsStore;
        _client = client;
        _recorder = recorder;
        _asyncExecuter = asyncExecuter;
        _localizer = localizer;
    }

    /// <inheritdoc />
    public virtual async Task<AiSettingsDto> GetAsync()
    {
        // A stored record, when present, wins over configuration, and HasStoredOverride tells
        // which source is shown. The API key leaves only in masked form.
        var stored = await _settingsStore.FindStoredAsync();
        var options = stored ?? _settingsStore.GetConfigurationOptions();
        return new AiSettingsDto
        {
            Provider = options.Provider,
            IsEnabled = options.IsEnabled,
            BaseUrl = options.BaseUrl,
            ApiKeyMasked = MaskedSecretHelper.MaskSecret(options.ApiKey),
            Model = options.Model,
            FallbackModels = options.FallbackModels,
            Temperature = options.Temperature,
            MaxTokens = options.MaxTokens,
            SystemPrompt = options.SystemPrompt,
            TimeoutSeconds = options.TimeoutSeconds,
            HasStoredOverride = stored != null,
            IsConfigured = options.IsConfigured
        };
    }

    /// <inheritdoc />
    public virtual async Task<AiSettingsDto> SaveAsync(SaveAiSettingsDto input)
    {
        // The key currently in effect is read first so UnmaskOrKeep can weigh the submitted key
        // against it.
        var current = await _settingsStore.FindStoredAsync() ?? _settingsStore.GetConfigurationOptions();
        var apiKey = MaskedSecretHelper.UnmaskOrKeep(input.ApiKey, current.ApiKey);

        // Input is normalized before saving. Provider is trimmed and lower-cased. Fallback models
        // are split on commas, trimmed, stripped of blanks and rejoined, so " a, ,b " becomes
        // "a,b". Temperature is clamped to 0–2. MaxTokens is kept only within 1–32000, otherwise
        // null. A blank system prompt becomes null. Timeout is kept only within 1–300, otherwise
        // 60.
        var options = new AiOptions
        {
            Provider = input.Provider?.Trim().ToLowerInvariant(),
            IsEnabled = input.IsEnabled,
            BaseUrl = input.BaseUrl?.Trim(),
            ApiKey = apiKey,
            Model = input.Model?.Trim(),
            FallbackModels = string.Join(
                ',',
                (input.FallbackModels ?? string.Empty).Split(',', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries)),
            Temperature = System.Math.Clamp(input.Temperature, 0, 2),
            MaxTokens = input.MaxTokens is > 0 and <= 32000 ? input.MaxTokens : null,
            SystemPrompt = string.IsNullOrWhiteSpace(input.SystemPrompt) ? null : input.SystemPrompt.Trim(),
            TimeoutSeconds = input.TimeoutSeconds is > 0 and <= 300 ? input.TimeoutSeconds : 60
        };

        // The log line records provider and model, never the key.
        await _settingsStore.SaveAsync(options);
        Logger.LogInformation("AI 大模型配置已更新（Provider={Provider}，Model={Model}）", options.Provider, options.Model);
        // Re-reading returns the record just stored, with the key masked.
        return await GetAsync();
    }

    /// <inheritdoc />
    public virtual Task<List<AiProviderDto>> GetProvidersAsync()
    {
        // Display names are localized under keys of the form Ai:Provider:{Key}, while URLs, models
        // and the key requirement come straight from AiProviders.All.
        var list = AiProviders.All.Select(p => new AiProviderDto
        {
            Key = p.Key,
            Name = _localizer["Ai:Provider:" + p.Key].Value,
            DefaultBaseUrl = p.DefaultBaseUrl,
            DefaultModel = p.DefaultModel,
            NeedsApiKey = p.NeedsApiKey
        }).ToList();
        return Task.FromResult(list);
    }

    /// <inheritdoc />
    public virtual async Task<AiChatTestResultDto> TestAsync(AiChatTestDto input)
    {
        // Uses the effective options and refuses with AiNotConfigured before any chat call is made
        // when they are not configured.
        var options = await _settingsStore.GetEffectiveAsync();
        if (!options.IsConfigured)
        {
            throw new BusinessException("RenraTia:AiNotConfigured");
        }

        // A blank prompt or system prompt falls back to a short fixed connectivity-test text.
        var prompt = input.Prompt.IsNullOrWhiteSpace() ? "请只回复两个字母：OK" : input.Prompt!.Trim();
        var system = input.SystemPrompt.IsNullOrWhiteSpace() ? "你是连通性测试助手。" : input.SystemPrompt!.Trim();

        var result = await _client.ChatAsync(options, system, prompt);
        // Logged with purpose "test" whether or not the call succeeded. The recorder swallows its
        // own errors, so logging cannot replace this result with an exception.
        await _recorder.RecordAsync(options, result, "test", prompt);

        return new AiChatTestResultDto
        {
            Success = result.Success,
            Content = result.Content,
            Model = result.Model,
            LatencyMs = result.LatencyMs,
            Error = result.Error
        };
    }

    /// <inheritdoc />
    public virtual async Task<AiUsageStatsDto> GetUsageAsync(bool onlyFailed = false)
    {
        // Any failure below is logged and the stats object is still returned. Counts set before
        // the failure keep their values, and the rest stay at their defaults.
        var stats = new AiUsageStatsDto();
        try
        {
            // With now at 15:00 on the 17th, today counts from the 17th at 00:00 and the month
            // from the 1st at 00:00.
            var now = Clock.Now;
            var todayStart = now.Date;
            var monthStart = new System.DateTime(now.Year, now.Month, 1);

            // The repository is resolved lazily here rather than taken through the constructor.
            var repository = LazyServiceProvider.LazyGetRequiredService<
                Volo.Abp.Domain.Repositories.IRepository<AiInvocation, System.Guid>>();
            var queryable = await repository.GetQueryableAsync();

            // 计数走数据库聚合，避免全表拉取
            stats.TodayCalls = await repository.CountAsync(x => x.CreationTime >= todayStart);
            // The month window starts on or before today's start, so month counts include today's
            // calls.
            stats.MonthCalls = await repository.CountAsync(x => x.CreationTime >= monthStart);
            stats.MonthFailedCalls = await repository.CountAsync(x => x.CreationTime >= monthStart && !x.Success);
            // TotalTokens is summed by the database over the month's rows only.
            stats.MonthTotalTokens = await _asyncExecuter.SumAsync(
                queryable.Where(x => x.CreationTime >= monthStart), x => x.TotalTokens);

            // 最近记录：服务端分页取 20 条（可选只看失败）
            var recentQuery = queryable
                .WhereIf(onlyFailed, x => !x.Success)
                .OrderByDescending(x => x.CreationTime)
                .Take(20);

            // The recent list has no date bound: it holds the newest 20 rows overall, or the
            // newest 20 failures when onlyFailed is set. The counts above ignore onlyFailed.
            var recent = await _asyncExecuter.ToListAsync(recentQuery);
            stats.Recent = recent.Select(x => new AiInvocationDto
            {
                Id = x.Id,
                Provider = x.Provider,
                Model = x.Model,
                Purpose = x.Purpose,
                UserName = x.UserName,
                Prompt = x.Prompt,
                Completion = x.Completion,
                TotalTokens = x.TotalTokens,
                DurationMs = x.DurationMs,
                Success = x.Success,
                Error = x.Error,
                CreationTime = x.CreationTime
            }).ToList();
        }
        catch (System.Exception ex)
        {
            Logger.LogWarning(ex, "AI 用量统计读取失败（页面降级为空统计）");
        }

        return stats;
    }
}
