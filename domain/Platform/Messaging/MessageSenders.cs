/*
 * The senders of the message center, one per channel: inbox (a published notice to the user,
 * read in the notices inbox; the report portal's owner notices go the same way), SMS through the
 * configured gateway, e-mail over SMTP (ABP's Abp.Mailing.* settings) and the WeCom group robot
 * webhook whose URL is the receiver.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using RenraTia.Platform.Messaging.Sms;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Settings;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Messaging;

/// <summary>
/// Adapters from the dispatcher's channel-level sending to concrete transports. Each class is
/// registered as an IMessageSender and found by its Channel. IsConfiguredAsync lets the dispatcher
/// skip a channel before trying it, and SendAsync throws on any failure so the dispatcher can mark
/// the log row failed with a retry time.
/// </summary>
[ExposeServices(typeof(IMessageSender))]
public class InboxMessageSender : IMessageSender, ITransientDependency
{
    private readonly IRepository<SysNotice, Guid> _noticeRepository;
    private readonly IGuidGenerator _guidGenerator;
    private readonly IClock _clock;

    public InboxMessageSender(IRepository<SysNotice, Guid> noticeRepository, IGuidGenerator guidGenerator, IClock clock)
    {
        _noticeRepository = noticeRepository;
        _guidGenerator = guidGenerator;
        _clock = clock;
    }

    public virtual MessageChannel Channel => MessageChannel.Inbox;

    /// <summary>
    /// Always ready, since it only needs the database.
    /// </summary>
    public Task<bool> IsConfiguredAsync() => Task.FromResult(true);

    public async Task SendAsync(MessageSendingContext context)
    {
        // Receiver must be a user id; any other text makes Guid.Parse throw, which DeliverAsync
        // records as a failed delivery.
        var notice = new SysNotice(_guidGenerator.Create(), context.Subject, context.Content, NoticeType.Notice,
            isTop: false, targetUserId: Guid.Parse(context.Receiver), targetType: NoticeTargetType.User, targetKey: null);
        // Published at once and addressed to that single user, so it shows in the inbox without a
        // separate publish step.
        notice.Publish(_clock.Now);
        await _noticeRepository.InsertAsync(notice, autoSave: true);
    }
}

/// <summary>
/// Reuses the inbox delivery under its own channel, so templates on ReportPortal reach the
/// receiver's notices as well.
/// </summary>
[ExposeServices(typeof(IMessageSender))]
public class ReportPortalMessageSender : InboxMessageSender
{
    public ReportPortalMessageSender(IRepository<SysNotice, Guid> noticeRepository, IGuidGenerator guidGenerator, IClock clock)
        : base(noticeRepository, guidGenerator, clock)
    {
    }

    public override MessageChannel Channel => MessageChannel.ReportPortal;
}

[ExposeServices(typeof(IMessageSender))]
public class SmsMessageSender : IMessageSender, ITransientDependency
{
    private readonly ISmsGatewayResolver _resolver;
    private readonly SmsSettingsStore _store;

    public SmsMessageSender(ISmsGatewayResolver resolver, SmsSettingsStore store)
    {
        _resolver = resolver;
        _store = store;
    }

    public MessageChannel Channel => MessageChannel.Sms;

    /// <summary>
    /// Configured only when the effective provider resolves to a gateway with all its required
    /// settings.
    /// </summary>
    public async Task<bool> IsConfiguredAsync() => await _resolver.ResolveAsync() != null;

    public async Task SendAsync(MessageSendingContext context)
    {
        // Resolved again here, as the settings can change between the check and the send.
        var gateway = await _resolver.ResolveAsync() ?? throw new AbpException("短信网关未配置");
        await gateway.SendAsync(await _store.GetEffectiveAsync(),
            new SmsSendRequest { Phone = context.Receiver, Content = context.Content, TemplateCode = context.TemplateCode });
    }
}

[ExposeServices(typeof(IMessageSender))]
public class EmailMessageSender : IMessageSender, ITransientDependency
{
    private readonly ISettingProvider _settings;

    public EmailMessageSender(ISettingProvider settings)
    {
        _settings = settings;
    }

    public MessageChannel Channel => MessageChannel.Email;

    public async Task<bool> IsConfiguredAsync() => !string.IsNullOrWhiteSpace(await _settings.GetOrNullAsync("Abp.Mailing.Smtp.Host"));

    public async Task SendAsync(MessageSendingContext context)
    {
        // The port falls back to 25 when unset; a non-numeric value makes int.Parse throw and the
        // delivery fail.
        using var client = new SmtpClient(await _settings.GetOrNullAsync("Abp.Mailing.Smtp.Host"),
            int.Parse(await _settings.GetOrNullAsync("Abp.Mailing.Smtp.Port") ?? "25"))
        {
            EnableSsl = await _settings.IsTrueAsync("Abp.Mailing.Smtp.EnableSsl")
        };
        var userName = await _settings.GetOrNullAsync("Abp.Mailing.Smtp.UserName");
        // Credentials are attached only when a user name is set; otherwise the client sends
        // without authentication.
        if (!string.IsNullOrEmpty(userName))
        {
            client.Credentials = new NetworkCredential(userName, await _settings.GetOrNullAsync("Abp.Mailing.Smtp.Password"));
        }
        // UTF-8 encodings keep non-ASCII subjects and bodies intact.
        using var mail = new MailMessage(await _settings.GetOrNullAsync("Abp.Mailing.DefaultFromAddress") ?? "noreply@localhost", context.Receiver,
            context.Subject, context.Content)
        {
            SubjectEncoding = Encoding.UTF8,
            BodyEncoding = Encoding.UTF8
        };
        await client.SendMailAsync(mail);
    }
}

[ExposeServices(typeof(IMessageSender))]
public class WeComMessageSender : IMessageSender, ITransientDependency
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public MessageChannel Channel => MessageChannel.WeCom;

    /// <summary>
    /// The webhook URL is the receiver itself, so there is nothing to configure.
    /// </summary>
    public Task<bool> IsConfiguredAsync() => Task.FromResult(true);

    public async Task SendAsync(MessageSendingContext context)
    {
        // Subject and content go out as one text message, with the subject on its first line.
        using var response = await Http.PostAsJsonAsync(context.Receiver,
            new { msgtype = "text", text = new { content = context.Subject + "\n" + context.Content } });
        var text = await response.Content.ReadAsStringAsync();
        // A non-success status or a body not starting with a brace counts as errcode -1. Only
        // errcode 0 passes, and a JSON body without errcode throws from GetProperty.
        var errcode = response.IsSuccessStatusCode && text.StartsWith('{')
            ? JsonDocument.Parse(text).RootElement.GetProperty("errcode").GetInt32()
            : -1;
        if (errcode != 0)
        {
            throw new AbpException($"企业微信机器人返回 HTTP {(int)response.StatusCode}：{text}");
        }
    }
}
