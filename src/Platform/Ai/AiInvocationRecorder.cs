/*
 * Writes one AiInvocation row per model call, built from the options in effect, the call result
 * and the current user. Provider falls back to "custom", and Model prefers the name the result
 * reports over the options' effective model. Text fields are cut to fixed maximum lengths before
 * the insert. Any exception from the insert is logged as a warning and swallowed, so callers await
 * it without their own try block.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Users;

namespace RenraTia.Platform.Ai;

/// <summary>
/// AI 调用日志写入器。
/// </summary>
/// <remarks>
/// 日志为统计用途，写入失败不得影响主流程，故吞异常只打 Warning。
/// </remarks>
public class AiInvocationRecorder : ITransientDependency
{
    private readonly IRepository<AiInvocation, Guid> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IGuidGenerator _guidGenerator;
    private readonly ILogger<AiInvocationRecorder> _logger;

    public AiInvocationRecorder(
        IRepository<AiInvocation, Guid> repository,
        ICurrentUser currentUser,
        IGuidGenerator guidGenerator,
        ILogger<AiInvocationRecorder> logger)
    {
        _repository = repository;
        _currentUser = currentUser;
        _guidGenerator = guidGenerator;
        _logger = logger;
    }

    /// <summary>写入一次调用记录（失败仅打 Warning，绝不抛出）。</summary>
    public virtual async Task RecordAsync(AiOptions options, AiChatResult result, string purpose, string prompt)
    {
        try
        {
            // autoSave: true saves during this call, so a save failure surfaces inside this try
            // and is caught below.
            await _repository.InsertAsync(new AiInvocation(_guidGenerator.Create())
            {
                Provider = Truncate(options.Provider ?? "custom", 32),
                Model = Truncate(result.Model ?? options.GetEffectiveModel(), 128),
                Purpose = Truncate(purpose, 64),
                UserId = _currentUser.Id,
                UserName = Truncate(_currentUser.UserName, 256),
                Prompt = Truncate(prompt, 2000),
                Completion = Truncate(result.Content, 2000),
                PromptTokens = result.PromptTokens,
                CompletionTokens = result.CompletionTokens,
                TotalTokens = result.TotalTokens,
                DurationMs = result.LatencyMs,
                Success = result.Success,
                Error = Truncate(result.Error, 1000)
            }, autoSave: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AI 调用日志写入失败（不影响主流程）");
        }
    }

    /// <summary>
    /// Null and empty text pass through unchanged. Longer text keeps its first max characters: a
    /// 2500-character prompt with max 2000 keeps characters 0 to 1999.
    /// </summary>
    private static string? Truncate(string? text, int max)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        return text.Length > max ? text[..max] : text;
    }
}
