/*
 * Streams message sending log rows for export, filtered by a text match on template code or
 * receiver and by an optional creation-time range. ReadAsync builds one ordered query and reads it
 * in pages of 1000. Each record becomes a dictionary keyed by column title, with channel and
 * status shown as text. Reading stops at the first empty page or after 200000 rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using RenraTia.Platform.Messaging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Exporting;

/// <summary>
/// 消息发送日志导出提供器。
/// </summary>
public class MessageLogsExportProvider : ExportProviderBase
{
    private readonly IRepository<MessageLog, Guid> _messageLogRepository;

    /// <summary>
    /// 初始化消息发送日志导出提供器。
    /// </summary>
    public MessageLogsExportProvider(IRepository<MessageLog, Guid> messageLogRepository, IAsyncQueryableExecuter asyncExecuter) : base(asyncExecuter)
    {
        _messageLogRepository = messageLogRepository;
    }

    /// <summary>
    /// 导出标识。
    /// </summary>
    public override string Key => "message-logs";

    /// <summary>
    /// 导出元数据。
    /// </summary>
    public override ExportProviderDescriptor Descriptor => new("message-logs", "消息发送日志", "导出站内信 / 邮件 / 短信 / 企业微信的发送记录与失败原因。", true, true, "模板编码或接收方", MultiTenancySides.Both, null);

    /// <summary>
    /// 以低内存流式方式输出行。
    /// </summary>
    public override async IAsyncEnumerable<Dictionary<string, object?>> ReadAsync(ExportRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Either bound may be null, which leaves that side of the range open.
        var (start, end) = NormalizeRange(request);
        var filter = request.FilterText;
        var query = await _messageLogRepository.GetQueryableAsync();
        // Ordering by creation time and then Id gives every row a fixed place, so Skip/Take pages
        // neither repeat nor drop rows that share a timestamp while the data stays unchanged.
        query = query
            .WhereIf(!filter.IsNullOrWhiteSpace(), x =>
                x.TemplateCode.Contains(filter!) ||
                x.Receiver!.Contains(filter!))
            .WhereIf(start.HasValue, x => x.CreationTime >= start!.Value)
            .WhereIf(end.HasValue, x => x.CreationTime <= end!.Value)
            .OrderBy(x => x.CreationTime)
            .ThenBy(x => x.Id);

        var exported = 0;
        // Example: 2500 matching rows give pages of 1000, 1000 and 500, and the page at skip 3000
        // comes back empty.
        for (var skip = 0; skip < MaxRows; skip += BatchSize)
        {
            var items = await AsyncExecuter.ToListAsync(query.Skip(skip).Take(BatchSize), cancellationToken);
            if (items.Count == 0)
            {
                yield break;
            }

            foreach (var item in items)
            {
                // Checked for each row because the consumer may take a long time between rows.
                cancellationToken.ThrowIfCancellationRequested();
                yield return new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["创建时间"] = item.CreationTime,
                    ["模板编码"] = item.TemplateCode,
                    ["通道"] = ChannelText(item.Channel),
                    ["接收方"] = item.Receiver,
                    ["主题"] = item.Subject,
                    ["状态"] = StatusText(item.Status),
                    ["重试次数"] = item.RetryCount,
                    ["发送时间"] = item.SentTime,
                    ["失败原因"] = Text(item.ErrorMessage, 1000)
                };
                // Together with the loop bound, this caps output at 200000 rows even when every
                // page is full.
                if (++exported >= MaxRows)
                {
                    yield break;
                }
            }
        }
    }

    /// <summary>
    /// Values without a text fall back to their ToString form, so they still export.
    /// </summary>
    private static string ChannelText(MessageChannel channel) => channel switch
    {
        MessageChannel.Email => "邮件",
        MessageChannel.Sms => "短信",
        MessageChannel.WeCom => "企业微信",
        MessageChannel.Inbox => "站内信",
        _ => channel.ToString()
    };

    /// <summary>
    /// Unlisted statuses use the same ToString fallback as ChannelText.
    /// </summary>
    private static string StatusText(MessageSendStatus status) => status switch
    {
        MessageSendStatus.Success => "成功",
        MessageSendStatus.Failed => "失败",
        MessageSendStatus.Skipped => "已跳过",
        MessageSendStatus.Queuing => "等待投递",
        _ => status.ToString()
    };
}
