/*
 * Closes successful login sessions that still have no logout time, either in a batch pass or one
 * session at a time. The batch loads the longest-idle open sessions from a recent window in a
 * short unit of work. It then asks the activity probe about every portal and user pair at once,
 * skips users the probe reports active, and closes the rest whose last activity is older than the
 * idle threshold. Each close runs in its own new unit of work that re-reads the session first, so
 * a session closed in the meantime is left alone. Both paths disable the multi-tenant filter and
 * switch to the host tenant, so sessions of every tenant are visible.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Sessions;

public class LoginSessionCloser : ITransientDependency
{
    /// <summary>
    /// Logging does nothing until a real logger is assigned to this property.
    /// </summary>
    public ILogger<LoginSessionCloser> Logger { get; set; } = NullLogger<LoginSessionCloser>.Instance;

    public const string ConfigSection = "LoginSession";

    /// <summary>
    /// A session is closed once its last activity is at least this many hours old. Fractional
    /// values work because the setting is read as a double.
    /// </summary>
    public const double DefaultIdleTimeoutHours = 2d;

    /// <summary>
    /// Only sessions whose LoginTime falls within this many days before now are scanned, so older
    /// open sessions are never picked up.
    /// </summary>
    public const int DefaultScanWindowDays = 30;
    /// <summary>
    /// The most sessions one run loads and examines.
    /// </summary>
    public const int DefaultBatchSize = 500;

    private readonly IRepository<PortalLoginSession, Guid> _sessionRepository;
    private readonly LoginSessionActivityProbe _activityProbe;
    private readonly IDataFilter<IMultiTenant> _multiTenantFilter;
    private readonly ICurrentTenant _currentTenant;
    private readonly IAsyncQueryableExecuter _asyncExecuter;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IClock _clock;
    private readonly IConfiguration _configuration;

    public LoginSessionCloser(
        IRepository<PortalLoginSession, Guid> sessionRepository,
        LoginSessionActivityProbe activityProbe,
        IDataFilter<IMultiTenant> multiTenantFilter,
        ICurrentTenant currentTenant,
        IAsyncQueryableExecuter asyncExecuter,
        IUnitOfWorkManager unitOfWorkManager,
        IClock clock,
        IConfiguration configuration)
    {
        _sessionRepository = sessionRepository;
        _activityProbe = activityProbe;
        _multiTenantFilter = multiTenantFilter;
        _currentTenant = currentTenant;
        _asyncExecuter = asyncExecuter;
        _unitOfWorkManager = unitOfWorkManager;
        _clock = clock;
        _configuration = configuration;
    }

    /// <summary>
    /// 收尾一批过期未关闭会话，返回这次的成果：扫到几条、收了尾几条、最早一条的最后活动时间。
    /// 没扫到时照常返回摘要（Scanned=0）。
    /// </summary>
    public virtual async Task<LoginSessionCloseSummaryDto> CloseStaleSessionsAsync(CancellationToken cancellationToken = default)
    {
        var idleTimeoutHours = GetNumber("IdleTimeoutHours", DefaultIdleTimeoutHours);
        // The cast truncates, so a configured 7.9 becomes 7 days.
        var scanWindowDays = (int)GetNumber("ScanWindowDays", DefaultScanWindowDays);
        var batchSize = (int)GetNumber("BatchSize", DefaultBatchSize);
        // Now is read once, so every comparison in the run uses the same instant.
        var now = _clock.Now;
        var idleThreshold = TimeSpan.FromHours(idleTimeoutHours);

        // 会话表跨租户：不关掉过滤器，租户账号的会话对后台作业不可见。
        using var tenantFilter = _multiTenantFilter.Disable();
        using var tenantScope = _currentTenant.Change(null);

        var candidates = await LoadCandidatesAsync(now.AddDays(-scanWindowDays), batchSize, cancellationToken);
        if (candidates.Count == 0)
        {
            // Both counts stay at zero and the earliest time stays null when nothing was scanned.
            return new LoginSessionCloseSummaryDto { IdleTimeoutHours = idleTimeoutHours };
        }

        // Sessions without a user id are not sent to the probe, so they always fall back to their
        // stored times.
        var activity = await _activityProbe.GetActivityAsync(
            candidates
                .Where(x => x.UserId.HasValue)
                .Select(x => new LoginSessionActivityKey(x.Portal, x.UserId!.Value)),
            cancellationToken);

        var closedCount = 0;
        DateTime? earliestLastActivity = null;
        foreach (var candidate in candidates)
        {
            // 判在线即跳过
            if (IsStillActive(candidate, activity))
            {
                continue;
            }

            var lastActivity = ResolveLastActivity(candidate, activity, now);
            // A probe time later than now is clamped to now. The idle span then becomes zero, so
            // the session stays open.
            if (lastActivity > now)
            {
                lastActivity = now;
            }
            // Tracked before the threshold check, so the earliest time also counts sessions that
            // are not yet closed.
            if (earliestLastActivity is null || lastActivity < earliestLastActivity)
            {
                earliestLastActivity = lastActivity;
            }

            // With a 2-hour threshold, activity 1.5 hours ago is skipped and activity 3 hours ago
            // is closed.
            if (now - lastActivity < idleThreshold)
            {
                continue;
            }

            // The close returns false when the re-read shows the session is no longer open, and
            // that session is not counted.
            if (await TryCloseAsync(candidate.Id, lastActivity, cancellationToken))
            {
                closedCount++;
            }
        }

        if (closedCount > 0)
        {
            Logger.LogInformation(
                "超时登录会话收尾：扫描 {Scanned} 条未关闭会话，按最后活动时间收尾 {Closed} 条（阈值 {Hours} 小时）",
                candidates.Count, closedCount, idleTimeoutHours);
        }

        return new LoginSessionCloseSummaryDto
        {
            ScannedCount = candidates.Count,
            ClosedCount = closedCount,
            IdleTimeoutHours = idleTimeoutHours,
            EarliestLastActivityTime = earliestLastActivity
        };
    }

    /// <summary>
    /// 退出账号：立刻按最后一次活动时间收尾这一条会话。
    /// </summary>
    public virtual async Task<bool> CloseSessionAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var now = _clock.Now;

        using var tenantFilter = _multiTenantFilter.Disable();
        using var tenantScope = _currentTenant.Change(null);

        var session = await _sessionRepository.FindAsync(id, true, cancellationToken);
        // An unknown id, an existing logout, or a result other than Success all return false
        // without any write.
        if (session is null || session.LogoutTime.HasValue || session.Result != "Success")
        {
            return false;
        }

        // Stored last activity is used first, and the login time is the fallback.
        var lastActivity = session.LastActivityTime ?? session.LoginTime;
        // 有实时活动缓存时优先按它定格
        if (session.UserId.HasValue && !string.IsNullOrWhiteSpace(session.Portal))
        {
            var cached = await _activityProbe.GetActivityAsync(session.Portal, session.UserId.Value, cancellationToken);
            if (cached.LastActivityUtc.HasValue)
            {
                // The cached UTC time is moved into the clock's kind so it can be compared with
                // now.
                lastActivity = ToClockFrame(cached.LastActivityUtc.Value, now);
            }
        }

        if (lastActivity > now)
        {
            lastActivity = now;
        }

        return await TryCloseAsync(id, lastActivity, cancellationToken);
    }

    private async Task<bool> TryCloseAsync(
        Guid id,
        DateTime lastActivity,
        CancellationToken cancellationToken)
    {
        // requiresNew makes each close commit on its own, separate from any surrounding unit of
        // work.
        using var uow = _unitOfWorkManager.Begin(requiresNew: true);

        var session = await _sessionRepository.FindAsync(id, true, cancellationToken);
        // The session is checked again because it may have changed since it was loaded. The unit
        // of work is completed without any change.
        if (session is null || session.LogoutTime.HasValue || session.Result != "Success")
        {
            await uow.CompleteAsync(cancellationToken);
            return false;
        }

        session.Close(lastActivity, "Timeout");
        await _sessionRepository.UpdateAsync(session, autoSave: true, cancellationToken: cancellationToken);
        await uow.CompleteAsync(cancellationToken);

        return true;
    }

    /// <summary>
    /// A user counts as active only with a user id, a non-blank portal, a probe entry and IsActive.
    /// A missing entry means the user is not active.
    /// </summary>
    private static bool IsStillActive(SessionSnapshot candidate, LoginSessionActivityBatch activity)
    {
        return candidate.UserId is { } userId
               && !string.IsNullOrWhiteSpace(candidate.Portal)
               && activity.TryGetValue(new LoginSessionActivityKey(candidate.Portal, userId), out var state)
               && state.IsActive;
    }

    /// <summary>
    /// The probe's time wins when present. Otherwise the stored last activity is used, then the
    /// login time.
    /// </summary>
    private static DateTime ResolveLastActivity(SessionSnapshot candidate, LoginSessionActivityBatch activity, DateTime now)
    {
        if (candidate.UserId is { } userId
            && !string.IsNullOrWhiteSpace(candidate.Portal)
            && activity.TryGetValue(new LoginSessionActivityKey(candidate.Portal, userId), out var state)
            && state.LastActivityUtc.HasValue)
        {
            return ToClockFrame(state.LastActivityUtc.Value, now);
        }

        return candidate.LastActivityTime ?? candidate.LoginTime;
    }

    /// <summary>
    /// 把 UTC 时间换到与当前时钟相同的 Kind 下。
    /// </summary>
    private static DateTime ToClockFrame(DateTime utc, DateTime now)
    {
        // A UTC clock keeps the value as is, and a Local clock gets local time. Any other kind
        // gets local wall time marked Unspecified.
        return now.Kind switch
        {
            DateTimeKind.Utc => utc,
            DateTimeKind.Local => utc.ToLocalTime(),
            _ => DateTime.SpecifyKind(utc.ToLocalTime(), DateTimeKind.Unspecified)
        };
    }

    private async Task<List<SessionSnapshot>> LoadCandidatesAsync(
        DateTime from,
        int batchSize,
        CancellationToken cancellationToken)
    {
        // A short unit of work used only for reading, completed before any close begins.
        using var uow = _unitOfWorkManager.Begin(requiresNew: true);
        var queryable = await _sessionRepository.GetQueryableAsync();
        var candidates = await _asyncExecuter.ToListAsync(
            queryable
                .Where(x => x.Result == "Success"
                            && x.LogoutTime == null
                            && x.LoginTime >= from)
                .OrderBy(x => x.LastActivityTime ?? x.LoginTime)
                .Take(batchSize)
                .Select(x => new
                {
                    x.Id,
                    x.UserId,
                    x.Portal,
                    x.LoginTime,
                    x.LastActivityTime
                }),
            cancellationToken);
        await uow.CompleteAsync(cancellationToken);

        return candidates
            .Select(x => new SessionSnapshot(x.Id, x.UserId, x.Portal ?? string.Empty, x.LoginTime, x.LastActivityTime))
            .ToList();
    }

    private double GetNumber(string key, double defaultValue)
    {
        // For example, the key LoginSession:BatchSize. A missing, unparsable, zero or negative
        // value falls back to the default, so "-5" gives 500.
        var raw = _configuration[$"{ConfigSection}:{key}"];
        return double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : defaultValue;
    }

    /// <summary>
    /// A plain copy of the queried columns, so candidates stay usable after the reading unit of
    /// work has ended.
    /// </summary>
    private sealed record SessionSnapshot(Guid Id, Guid? UserId, string Portal, DateTime LoginTime, DateTime? LastActivityTime);
}
