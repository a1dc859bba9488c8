/*
 * Offers read-only querying and statistics over AppLogEntry records. GetListAsync narrows entries
 * by exact level, trace id, logger and request path, by text in the message or exception, and by a
 * time window. It then counts the matches, sorts with a Dynamic LINQ string and takes one page.
 * GetStatsAsync counts warning, error and fatal entries and the distinct trace ids in the 24 hours
 * before Clock.Now.
 */
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using RenraTia.Platform.Logging;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Platform;

/// <summary>
/// 系统日志：仅提供查询 / 统计，<b>不开放删除</b>。
/// </summary>
[Authorize("RenraTia.SystemLogs")]
public class SystemLogsAppService : RenraTiaAppService, ISystemLogsAppService
{
    private readonly IRepository<AppLogEntry, Guid> _logRepository;

    public SystemLogsAppService(IRepository<AppLogEntry, Guid> logRepository)
    {
        _logRepository = logRepository;
    }

    public virtual async Task<PagedResultDto<SystemLogDto>> GetListAsync(GetSystemLogsInput input)
    {
        var query = await _logRepository.GetQueryableAsync();

        if (!string.IsNullOrWhiteSpace(input.Level))
        {
            // Level is compared exactly as sent, without trimming, unlike the trace id, logger and
            // path filters below.
            query = query.Where(x => x.Level == input.Level);
        }

        if (!string.IsNullOrWhiteSpace(input.TraceId))
        {
            // The trimmed value is put into a local first so the query compares against the
            // trimmed text.
            var traceId = input.TraceId.Trim();
            query = query.Where(x => x.TraceId == traceId);
        }

        if (!string.IsNullOrWhiteSpace(input.Logger))
        {
            var logger = input.Logger.Trim();
            query = query.Where(x => x.Logger == logger);
        }

        if (!string.IsNullOrWhiteSpace(input.RequestPath))
        {
            var path = input.RequestPath.Trim();
            query = query.Where(x => x.RequestPath == path);
        }

        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var filter = input.FilterText!.Trim();
            // Text matches inside the message or, where one exists, the exception text.
            query = query.Where(x => x.Message.Contains(filter) || (x.Exception != null && x.Exception.Contains(filter)));
        }

        if (input.BeginTime.HasValue)
        {
            // Both time bounds are inclusive.
            query = query.Where(x => x.Timestamp >= input.BeginTime.Value);
        }

        if (input.EndTime.HasValue)
        {
            query = query.Where(x => x.Timestamp <= input.EndTime.Value);
        }

        // The count runs before sorting and paging, so it covers every match.
        var totalCount = await AsyncExecuter.CountAsync(query);

        // Without a trace id the default is newest first. With one, entries are sorted oldest
        // first so a request's lines read in order. A caller's Sorting string is parsed at runtime
        // by Dynamic LINQ, which throws on a property name it does not know.
        var sorting = input.Sorting.IsNullOrWhiteSpace()
            ? (string.IsNullOrWhiteSpace(input.TraceId) ? "Timestamp DESC" : "Timestamp")
            : input.Sorting;
        query = query.OrderBy(sorting);

        var items = await AsyncExecuter.ToListAsync(
            query.Skip(input.SkipCount).Take(input.MaxResultCount));

        return new PagedResultDto<SystemLogDto>(
            totalCount,
            items.Select(MapToDto).ToList());
    }

    public virtual async Task<SystemLogStatsDto> GetStatsAsync()
    {
        // The window ends at the current clock time; for example, a call at 10:00 covers from
        // 10:00 the day before.
        var since = Clock.Now.AddHours(-24);
        var query = await _logRepository.GetQueryableAsync();
        var recent = query.Where(x => x.Timestamp >= since);

        // Each count runs as its own query on the same window. AffectedRequests counts distinct
        // non-null trace ids across every level, so five entries sharing two trace ids give 2.
        return new SystemLogStatsDto
        {
            WarningCount = await AsyncExecuter.CountAsync(recent.Where(x => x.Level == "Warning")),
            ErrorCount = await AsyncExecuter.CountAsync(recent.Where(x => x.Level == "Error")),
            FatalCount = await AsyncExecuter.CountAsync(recent.Where(x => x.Level == "Fatal")),
            AffectedRequests = await AsyncExecuter.CountAsync(
                recent.Where(x => x.TraceId != null).Select(x => x.TraceId!).Distinct())
        };
    }

    /// <summary>
    /// Copies every field unchanged; nothing is shortened here.
    /// </summary>
    private static SystemLogDto MapToDto(AppLogEntry e) => new()
    {
        Id = e.Id,
        Timestamp = e.Timestamp,
        Level = e.Level,
        TraceId = e.TraceId,
        Logger = e.Logger,
        RequestPath = e.RequestPath,
        Message = e.Message,
        Exception = e.Exception
    };
}
