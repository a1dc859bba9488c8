/*
 * Serves administrator queries over portal login sessions across every tenant. Each read disables
 * the multi-tenant filter and clears the current tenant, builds one shared filtered query, counts
 * it, then pages it newest first. Tenant names for a page are resolved in one batch. For open
 * sessions, the activity probe is asked once for heartbeat status keyed by portal and user. The
 * summary counts all open sessions but checks heartbeats only for the newest 500. Closing sessions
 * is handed entirely to the session closer, and durations are rendered as Chinese text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;

namespace RenraTia.Sessions;

[Authorize("RenraTia.LoginSessions")]
public class LoginLogAdminAppService(
    IRepository<PortalLoginSession, Guid> sessionRepository,
    IDataFilter<IMultiTenant> multiTenantFilter,
    ICurrentTenant currentTenant,
    ITenantRepository tenantRepository,
    LoginSessionActivityProbe activityProbe,
    LoginSessionCloser sessionCloser)
    : RenraTiaAppService, ILoginLogAdminAppService
{
    /// <summary>
    /// Caps how many of the newest open sessions the summary sends to the activity probe, so
    /// ActiveCount plus ZombieCount always equals ScannedCount, not OnlineCount.
    /// </summary>
    private const int OnlineSummaryScanLimit = 500;

    public virtual async Task<PagedResultDto<LoginLogDto>> GetListAsync(GetLoginLogsInput input)
    {
        // The query is built and executed inside both scopes so rows from every tenant are
        // returned, not only the caller's.
        using (multiTenantFilter.Disable())
        using (currentTenant.Change(null))
        {
            var query = await BuildQueryAsync(input.Keyword, input.Portal, input.Result, input.StartTime, input.EndTime);
            // The count runs before Skip and Take, so it reflects every match rather than the page
            // size.
            var totalCount = await AsyncExecuter.CountAsync(query);
            var items = await AsyncExecuter.ToListAsync(
                query.OrderByDescending(x => x.LoginTime)
                    .Skip(input.SkipCount)
                    .Take(input.MaxResultCount));
            // Only tenants that appear on the current page are resolved.
            var tenantNames = await GetTenantNamesAsync(items.Select(x => x.TenantId));
            var dtos = items.Select(x => ToDto(x, tenantNames)).ToList();
            return new PagedResultDto<LoginLogDto>(totalCount, dtos);
        }
    }

    public virtual async Task<PagedResultDto<LoginLogDto>> GetOnlineAsync(GetOnlineSessionsInput input)
    {
        using (multiTenantFilter.Disable())
        using (currentTenant.Change(null))
        {
            // An online session is one whose result is the literal "Success" and whose LogoutTime
            // is null.
            var query = (await BuildQueryAsync(input.Keyword, input.Portal, "Success", null, null))
                .Where(x => x.LogoutTime == null);
            var totalCount = await AsyncExecuter.CountAsync(query);
            var items = await AsyncExecuter.ToListAsync(
                query.OrderByDescending(x => x.LoginTime)
                    .Skip(input.SkipCount)
                    .Take(input.MaxResultCount));
            var tenantNames = await GetTenantNamesAsync(items.Select(x => x.TenantId));
            // Sessions without a UserId are never sent to the probe, so their IsActive stays null.
            var activity = await activityProbe.GetActivityAsync(
                items.Where(x => x.UserId.HasValue).Select(x => new LoginSessionActivityKey(x.Portal, x.UserId!.Value)));
            var dtos = items.Select(x =>
            {
                // Null means unknown: either heartbeat data is unavailable or the probe returned
                // no entry for this key. This keeps it distinct from false, which means inactive.
                bool? isActive = null;
                if (activity.RedisAvailable && x.UserId.HasValue
                    && activity.TryGetValue(new LoginSessionActivityKey(x.Portal, x.UserId.Value), out var insight))
                {
                    isActive = insight.IsActive;
                }

                return ToDto(x, tenantNames, isActive);
            }).ToList();
            return new PagedResultDto<LoginLogDto>(totalCount, dtos);
        }
    }

    public virtual async Task<OnlineSessionSummaryDto> GetOnlineSummaryAsync()
    {
        using (multiTenantFilter.Disable())
        using (currentTenant.Change(null))
        {
            // This uses the same online definition as GetOnlineAsync, but without keyword or
            // portal filters.
            var query = (await BuildQueryAsync(null, null, "Success", null, null))
                .Where(x => x.LogoutTime == null);
            var onlineCount = await AsyncExecuter.CountAsync(query);
            // Only UserId and Portal are projected. For example, 1200 open sessions give
            // onlineCount 1200 but at most 500 keys.
            var keys = await AsyncExecuter.ToListAsync(
                query.OrderByDescending(x => x.LoginTime)
                    .Take(OnlineSummaryScanLimit)
                    .Select(x => new { x.UserId, x.Portal }));
            var activity = await activityProbe.GetActivityAsync(
                keys.Where(x => x.UserId.HasValue).Select(x => new LoginSessionActivityKey(x.Portal, x.UserId!.Value)));
            // Without heartbeat data, ActiveCount and ZombieCount are left at their defaults and
            // HeartbeatAvailable is false.
            if (!activity.RedisAvailable)
            {
                return new OnlineSessionSummaryDto { OnlineCount = onlineCount, ScannedCount = keys.Count, HeartbeatAvailable = false };
            }

            var activeCount = 0;
            // Two open sessions for the same user on one portal share a key and so get the same
            // activity result, but each is counted separately.
            foreach (var key in keys)
            {
                if (key.UserId.HasValue
                    && activity.TryGetValue(new LoginSessionActivityKey(key.Portal, key.UserId.Value), out var insight)
                    && insight.IsActive)
                {
                    activeCount++;
                }
            }

            return new OnlineSessionSummaryDto
            {
                OnlineCount = onlineCount,
                ActiveCount = activeCount,
                ZombieCount = keys.Count - activeCount,
                ScannedCount = keys.Count,
                HeartbeatAvailable = true
            };
        }
    }

    public virtual Task<bool> CloseSessionAsync(Guid id)
    {
        return sessionCloser.CloseSessionAsync(id);
    }

    public virtual Task<LoginSessionCloseSummaryDto> CloseStaleSessionsAsync()
    {
        return sessionCloser.CloseStaleSessionsAsync();
    }

    private async Task<IQueryable<PortalLoginSession>> BuildQueryAsync(
        string? keyword,
        string? portal,
        string? result,
        DateTime? startTime,
        DateTime? endTime)
    {
        // Filters are chained onto this queryable, and nothing is executed until the caller counts
        // or lists it.
        var query = await sessionRepository.GetQueryableAsync();

        if (!keyword.IsNullOrWhiteSpace())
        {
            var normalizedKeyword = keyword!.Trim();
            // The trimmed keyword matches as a substring of either the user name or the client IP,
            // and null columns never match.
            query = query.Where(x =>
                (x.UserName != null && x.UserName.Contains(normalizedKeyword)) ||
                (x.ClientIpAddress != null && x.ClientIpAddress.Contains(normalizedKeyword)));
        }

        if (!portal.IsNullOrWhiteSpace())
        {
            var normalizedPortal = portal!.Trim();
            query = query.Where(x => x.Portal == normalizedPortal);
        }

        if (!result.IsNullOrWhiteSpace())
        {
            var normalizedResult = result!.Trim();
            query = query.Where(x => x.Result == normalizedResult);
        }

        if (startTime.HasValue)
        {
            // The start bound is inclusive and the end bound exclusive, so back-to-back ranges
            // never both include a login exactly at the boundary.
            query = query.Where(x => x.LoginTime >= startTime.Value);
        }

        if (endTime.HasValue)
        {
            query = query.Where(x => x.LoginTime < endTime.Value);
        }

        return query;
    }

    private async Task<Dictionary<Guid, string>> GetTenantNamesAsync(IEnumerable<Guid?> tenantIds)
    {
        // Null ids are dropped and duplicates removed. When no ids remain, the tenant repository
        // is not queried at all.
        var ids = tenantIds.Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, string>();
        }

        // The whole tenant list is loaded and then narrowed in memory to the requested ids.
        var tenants = await tenantRepository.GetListAsync();
        return tenants.Where(x => ids.Contains(x.Id)).ToDictionary(x => x.Id, x => x.Name);
    }

    private static LoginLogDto ToDto(
        PortalLoginSession x,
        IReadOnlyDictionary<Guid, string> tenantNames,
        bool? isActive = null)
    {
        return new LoginLogDto
        {
            Id = x.Id,
            TenantId = x.TenantId,
            TenantName = x.TenantId.HasValue && tenantNames.TryGetValue(x.TenantId.Value, out var tenantName)
                ? tenantName
                : null,
            UserId = x.UserId,
            UserName = x.UserName,
            Portal = x.Portal,
            Result = x.Result,
            LoginTime = x.LoginTime,
            LogoutTime = x.LogoutTime,
            LastActivityTime = x.LastActivityTime,
            DurationSeconds = x.DurationSeconds,
            DurationText = FormatDuration(x.DurationSeconds),
            CloseReason = x.CloseReason,
            ClientIpAddress = x.ClientIpAddress,
            BrowserInfo = x.BrowserInfo,
            FailReason = x.FailReason,
            IsActive = isActive
        };
    }

    /// <summary>
    /// Uses integer division and keeps at most two units, dropping seconds once hours appear. For
    /// example, 45 gives "45秒", 125 gives "2分5秒", 180 gives "3分", 3725 gives "1小时2分", and 7200
    /// gives "2小时". Null returns null, and any value below 60, including a negative one, takes the
    /// seconds branch.
    /// </summary>
    public static string? FormatDuration(int? seconds)
    {
        if (!seconds.HasValue)
        {
            return null;
        }

        var value = seconds.Value;
        if (value < 60)
        {
            return $"{value}秒";
        }

        var minutes = value / 60;
        var restSeconds = value % 60;
        if (minutes < 60)
        {
            return restSeconds == 0 ? $"{minutes}分" : $"{minutes}分{restSeconds}秒";
        }

        var hours = minutes / 60;
        var restMinutes = minutes % 60;
        return restMinutes == 0 ? $"{hours}小时" : $"{hours}小时{restMinutes}分";
    }
}
