/*
 * The message center: renders the template (MessageTemplates.json, Scriban) with the request's
 * model and delivers it on the template's channel to Receiver, to the inbox of
 * InAppReceiverUserId, and on each secondary channel, writing one MessageLog row per delivery.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Scriban;
using Scriban.Runtime;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Messaging;

/// <summary>
/// Turns a template code and a model into delivered messages. Templates are read once per process
/// from an embedded JSON list and keyed by code. SendAsync renders subject and content, builds the
/// channel and receiver targets, and for each target creates a MessageLog, passes it to
/// DeliverAsync and only then inserts it. DeliverAsync is public because the outbox processor calls
/// it again on rows whose delivery failed.
/// </summary>
public record MessageTemplate(string Code, MessageChannel Channel, string Subject, string Content);

public class MessageDispatcher : IMessageDispatcher, ITransientDependency
{
    /// <summary>
    /// Built on first use, and the converter lets the JSON name channels such as Email. A duplicate
    /// Code makes ToDictionary throw, and the Lazy rethrows that on every later access.
    /// </summary>
    private static readonly Lazy<Dictionary<string, MessageTemplate>> Templates = new(() =>
    {
        using var stream = typeof(MessageDispatcher).Assembly.GetManifestResourceStream("RenraTia.Platform.Messaging.MessageTemplates.json")!;
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        return JsonSerializer.Deserialize<List<MessageTemplate>>(stream, options)!.ToDictionary(t => t.Code);
    });

    private readonly IEnumerable<IMessageSender> _senders;
    private readonly IRepository<MessageLog, Guid> _logRepository;
    private readonly IGuidGenerator _guidGenerator;
    private readonly ICurrentTenant _currentTenant;
    private readonly IClock _clock;

    public MessageDispatcher(IEnumerable<IMessageSender> senders, IRepository<MessageLog, Guid> logRepository,
        IGuidGenerator guidGenerator, ICurrentTenant currentTenant, IClock clock)
    {
        _senders = senders;
        _logRepository = logRepository;
        _guidGenerator = guidGenerator;
        _currentTenant = currentTenant;
        _clock = clock;
    }

    public async Task<MessageSendResult> SendAsync(MessageSendRequest request)
    {
        if (!Templates.Value.TryGetValue(request.TemplateCode, out var template))
        {
            return new MessageSendResult { ErrorMessage = $"消息模板不存在：{request.TemplateCode}" };
        }

        var subject = Render(template.Subject, request.Model);
        var content = Render(template.Content, request.Model);
        var targets = new List<(MessageChannel Channel, string Receiver)> { (template.Channel, request.Receiver) };
        if (request.InAppReceiverUserId.HasValue)
        {
            targets.Add((MessageChannel.Inbox, request.InAppReceiverUserId.Value.ToString()));
        }
        targets.AddRange(request.SecondaryReceivers.Select(x => (x.Key, x.Value)));

        var result = new MessageSendResult();
        var errors = new List<string>();
        // Blank receivers are dropped and Distinct removes repeated channel and receiver pairs, so
        // the same target is never delivered twice in one call.
        foreach (var (channel, receiver) in targets.Where(t => !string.IsNullOrWhiteSpace(t.Receiver)).Distinct())
        {
            var log = new MessageLog(_guidGenerator.Create(), _currentTenant.Id, template.Code, channel, receiver, subject, content);
            // The row is saved with its outcome already set; a first failure leaves RetryCount at
            // 0 and NextRetryTime one minute ahead.
            await DeliverAsync(log, isRetry: false);
            await _logRepository.InsertAsync(log, autoSave: true);
            result.IsSuccess |= log.Status == MessageSendStatus.Success;
            if (log.Status != MessageSendStatus.Success)
            {
                errors.Add($"{channel}: {log.ErrorMessage}");
            }
        }

        // Example: Email delivered and Sms unconfigured gives IsSuccess true plus an Sms entry
        // here; no targets at all gives false with the no-receiver text.
        result.ErrorMessage = errors.Count > 0 ? string.Join("；", errors) : result.IsSuccess ? null : "没有可投递的接收方";
        return result;
    }

    /// <summary>Sends one logged delivery through its channel's sender and records the outcome on the row.</summary>
    public async Task DeliverAsync(MessageLog log, bool isRetry)
    {
        var sender = _senders.FirstOrDefault(s => s.Channel == log.Channel);
        // A missing or unconfigured sender marks the row Skipped, which clears NextRetryTime, so
        // the outbox never resends it.
        if (sender == null || !await sender.IsConfiguredAsync())
        {
            log.MarkSkipped($"通道 {log.Channel} 未配置");
            return;
        }

        try
        {
            await sender.SendAsync(new MessageSendingContext
            {
                Receiver = log.Receiver!,
                Subject = log.Subject ?? string.Empty,
                Content = log.Content ?? string.Empty,
                TemplateCode = log.TemplateCode
            });
            log.MarkSent(_clock.Now);
        }
        catch (Exception ex)
        {
            // Sender errors are recorded here, not rethrown, so one failing channel never stops
            // the others.
            log.MarkFailed(ex.Message, _clock.Now, isRetry);
        }
    }

    private static string Render(string text, Dictionary<string, object> model)
    {
        var globals = new ScriptObject();
        foreach (var (key, value) in model)
        {
            globals[key] = value;
        }
        // With StrictVariables off, a variable the model does not supply renders empty instead of
        // raising an error.
        var context = new TemplateContext { StrictVariables = false };
        context.PushGlobal(globals);
        return Template.Parse(text).Render(context);
    }
}
