/*
 * Runs one report subscription by queuing an Excel export as the subscriber through the shared
 * export job manager, then notifying them. RunAsync first finds the export provider by key and
 * checks that it is allowed on the current host or tenant side. If either check fails, it returns
 * a failed result and queues nothing. Notices go out only after a successful enqueue, and a
 * failure on one channel is logged and swallowed, so it never turns a queued run into a failed
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Localization;
using RenraTia.Platform.Exporting;
using RenraTia.Platform.Messaging;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Reporting;

/// <summary>
/// 报表订阅单次执行：复用 IExportJobManager 入队导出作业，再向订阅者投递「报表已产出」通知。
/// 不再自行取数与渲染——执行统一落到 ExportJobProcessor，获得额度/水位并发/多租户/缓存的全部治理。
/// </summary>
public class ReportSubscriptionRunner : IReportSubscriptionRunner, ITransientDependency
{
    /// <summary>
    /// All registered export providers. RunAsync takes the first one whose Key equals the
    /// subscription's ProviderKey, so with duplicate keys the first one enumerated wins.
    /// </summary>
    private readonly IEnumerable<IExportProvider> _providers;
    /// <summary>
    /// Every registered message sender. NotifyAsync acts only on the report portal and e-mail
    /// channels; senders on any other channel are passed over.
    /// </summary>
    private readonly IEnumerable<IMessageSender> _senders;
    private readonly IExportJobManager _jobManager;
    private readonly ICurrentPrincipalAccessor _principalAccessor;
    private readonly ICurrentTenant _currentTenant;
    private readonly IClock _clock;
    private readonly IStringLocalizer<RenraTiaResource> _l;
    private readonly ILogger<ReportSubscriptionRunner> _logger;

    public ReportSubscriptionRunner(
        IEnumerable<IExportProvider> providers,
        IEnumerable<IMessageSender> senders,
        IExportJobManager jobManager,
        ICurrentPrincipalAccessor principalAccessor,
        ICurrentTenant currentTenant,
        IClock clock,
        IStringLocalizer<RenraTiaResource> localizer,
        ILogger<ReportSubscriptionRunner> logger)
    {
        _providers = providers;
        _senders = senders;
        _jobManager = jobManager;
        _principalAccessor = principalAccessor;
        _currentTenant = currentTenant;
        _clock = clock;
        _l = localizer;
        _logger = logger;
    }

    public async Task<ReportSubscriptionRunResultDto> RunAsync(ReportSubscription subscription, CancellationToken cancellationToken = default)
    {
        var provider = _providers.FirstOrDefault(x => x.Key == subscription.ProviderKey);
        if (provider == null)
        {
            return Fail(_l["ReportSubscription:ProviderMissing", subscription.ProviderKey].Value);
        }

        // 导出端按租户侧过滤（与 ExportAppService 同一规则）
        var tenantSide = _currentTenant.Id == null ? MultiTenancySides.Host : MultiTenancySides.Tenant;
        // Flag test: the descriptor's Side must include the current side. A provider marked for
        // both sides passes everywhere, while a tenant-only provider fails when there is no
        // current tenant.
        if ((provider.Descriptor.Side & tenantSide) != tenantSide)
        {
            return Fail(_l["ReportSubscription:SideMismatch", provider.Descriptor.DisplayName].Value);
        }

        // 以订阅者身份入队：导出记录归属订阅者，下载也是订阅者自己下
        ExportJob job;
        try
        {
            // The principal swap covers only the enqueue call. Disposing it restores the caller's
            // principal, so the notification step below runs under the original identity.
            using (_principalAccessor.Change(BuildPrincipal(subscription.OwnerUserId)))
            {
                job = await _jobManager.EnqueueAsync(new ExportJobEnqueueInput
                {
                    ProviderKey = provider.Key,
                    ProviderName = provider.Descriptor.DisplayName,
                    Format = ExportFileFormat.Excel,
                    FilterText = subscription.FilterText
                });
            }
        }
        catch (Exception ex)
        {
            // An enqueue exception is logged as a warning and returned as a failed result instead
            // of propagating, with any remote-call prefix removed from its message.
            _logger.LogWarning(ex, "报表订阅入队失败：{Name}（{Provider}）", subscription.Name, subscription.ProviderKey);
            return Fail(ExtractMessage(ex));
        }

        var delivered = await NotifyAsync(subscription, provider.Descriptor.DisplayName, job, cancellationToken);

        // The job id is formatted with N, which gives 32 hex digits and no hyphens, then cut to
        // its first 8 characters as a short reference.
        return new ReportSubscriptionRunResultDto
        {
            Success = true,
            ExportJobId = job.Id,
            NotifiedRecipients = delivered,
            Message = _l["ReportSubscriptions:Queued", job.Id.ToString("N")[..8]].Value
        };
    }

    /// <summary>
    /// 向已启用的通道投递「报表已产出」通知；逐渠道吞掉异常，单渠道故障不阻断其余渠道与本次执行结果。
    /// 站内信按订阅者 userId 投递；邮件按订阅行的收件人列表（未配置收件人则跳过）。
    /// </summary>
    private async Task<int> NotifyAsync(ReportSubscription subscription, string providerName, ExportJob job, CancellationToken cancellationToken)
    {
        // Subject and body are built once and shared by every channel. The body includes the
        // current clock time formatted to the minute.
        var subject = _l["ReportSubscription:NoticeTitle", subscription.Name].Value;
        var content = _l["ReportSubscription:NoticeBody", subscription.Name, providerName, _clock.Now.ToString("yyyy-MM-dd HH:mm")].Value;
        // Counts only individual e-mail sends. The portal notice to the owner is never added, so
        // two e-mail recipients report 2 even when the portal notice also succeeded.
        var delivered = 0;

        foreach (var sender in _senders)
        {
            try
            {
                if (!await sender.IsConfiguredAsync())
                {
                    continue;
                }

                if (sender.Channel == MessageChannel.ReportPortal)
                {
                    await sender.SendAsync(new MessageSendingContext
                    {
                        Receiver = subscription.OwnerUserId.ToString(),
                        Subject = subject,
                        Content = content
                    });
                    continue;
                }

                if (sender.Channel == MessageChannel.Email)
                {
                    // Each address gets its own SendAsync call. If one throws, the catch below
                    // ends this channel: later addresses are not sent, and earlier ones stay
                    // counted.
                    foreach (var receiver in ReportSubscription.SplitRecipients(subscription.Recipients))
                    {
                        await sender.SendAsync(new MessageSendingContext
                        {
                            Receiver = receiver,
                            Subject = subject,
                            Content = content
                        });
                        delivered++;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "报表订阅通知投递失败：{Name} / 通道 {Channel}", subscription.Name, sender.Channel);
            }
        }

        return delivered;
    }

    /// <summary>
    /// Holds only the user id claim, with no name, role or tenant claim. The non-empty
    /// authentication type makes the identity count as authenticated.
    /// </summary>
    private static ClaimsPrincipal BuildPrincipal(Guid userId)
    {
        var identity = new ClaimsIdentity(new[]
        {
            new Claim(AbpClaimTypes.UserId, userId.ToString())
        }, "ReportSubscriptionWorker");

        return new ClaimsPrincipal(identity);
    }

    private ReportSubscriptionRunResultDto Fail(string message) => new()
    {
        Success = false,
        Message = message
    };

    /// <summary>异常消息带远程调用包装前缀时，剥掉包装只留业务原因。</summary>
    private static string ExtractMessage(Exception ex)
    {
        // Keeps the text after the first case-insensitive match of the marker, trimmed. For
        // example, "Remote service returns error: Quota exceeded" becomes "Quota exceeded"; a
        // message without the marker comes back unchanged.
        var message = ex.Message;
        const string marker = "remote service returns error:";
        var index = message.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        return index < 0 ? message : message[(index + marker.Length)..].Trim();
    }
}
