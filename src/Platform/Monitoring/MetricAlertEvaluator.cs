/*
 * Runs one alert pass over the newest stored metric sample. It reads every enabled rule, takes
 * that rule's metric from the sample, and lets the rule decide between no change, alert and
 * recovery. A message is sent only for alert or recovery. Messages go through the message
 * dispatcher with a fixed template code; the rule's receiver user is the primary recipient, and
 * any configured email or WeCom webhook is added as a secondary channel. All reads and rule
 * updates share one new unit of work, and the pass returns counts and per-rule notes for the job
 * summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Platform.Messaging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.Uow;

namespace RenraTia.Platform.Monitoring;

/// <summary>指标阈值告警评估器：取最新一条采样，按每条规则评估连续 N 点超阈值（冷却期内不重复）/ 恢复。 告警 / 恢复通知走消息中心把消息落进收件人的站内信 inbox，规则配了额外接收人 / 企业微信 Webhook 时同步走次要通道。</summary>
public class MetricAlertEvaluator : IMetricAlertEvaluator, ITransientDependency
{
    /// <summary>
    /// Template code used for every alert and recovery message; the level, title and detail entries
    /// of the model fill it.
    /// </summary>
    public const string TemplateCode = "Monitor.MetricAlert";

    /// <summary>告警类型的中文显示名。</summary>
    private static readonly Dictionary<MetricAlertKind, string> KindNames = new()
    {
        [MetricAlertKind.CpuPercent] = "CPU 占用率",
        [MetricAlertKind.WorkingSetMb] = "内存（MB）",
        [MetricAlertKind.DbConnections] = "数据库连接数"
    };

    private readonly IRepository<MetricSample, Guid> _sampleRepository;
    private readonly IRepository<MetricAlertRule, Guid> _ruleRepository;
    private readonly IMessageDispatcher _messageDispatcher;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IAsyncQueryableExecuter _asyncExecuter;
    private readonly IGuidGenerator _guidGenerator;

    public MetricAlertEvaluator(
        IRepository<MetricSample, Guid> sampleRepository,
        IRepository<MetricAlertRule, Guid> ruleRepository,
        IMessageDispatcher messageDispatcher,
        IUnitOfWorkManager unitOfWorkManager,
        IAsyncQueryableExecuter asyncExecuter,
        IGuidGenerator guidGenerator)
    {
        _sampleRepository = sampleRepository;
        _ruleRepository = ruleRepository;
        _messageDispatcher = messageDispatcher;
        _unitOfWorkManager = unitOfWorkManager;
        _asyncExecuter = asyncExecuter;
        _guidGenerator = guidGenerator;
    }

    /// <summary>跑一轮：取最新采样 → 评估已启用的规则 → 状态有变化才发告警 / 恢复消息。</summary>
    public async Task<MetricAlertEvaluateResult> EvaluateOnceAsync(CancellationToken cancellationToken = default)
    {
        var result = new MetricAlertEvaluateResult();

        // requiresNew gives the pass its own transaction, apart from any caller's, so all rule
        // updates commit together at the final CompleteAsync.
        using var uow = _unitOfWorkManager.Begin(requiresNew: true);
        // Only the single newest sample across all sources is read, so with several servers each
        // pass judges whichever one sampled last.
        MetricSample? latest = await FindLatestSampleAsync(cancellationToken);
        result.LatestSampleTime = latest?.SampledAt;
        // With no sample stored at all, the unit of work is still completed and the result carries
        // no sample time and zero counts.
        if (latest == null)
        {
            await uow.CompleteAsync(cancellationToken);
            return result;
        }

        // 用采样自己的时间做冷却判断：采样不来就一直原地，规则不会被"时间流逝"冷却掉。
        var now = latest.SampledAt;
        List<MetricAlertRule> rules = await _ruleRepository.GetListAsync(x => x.IsEnabled,
            cancellationToken: cancellationToken);

        foreach (MetricAlertRule rule in rules)
        {
            double? value = MetricAlertValueReader.GetValue(latest, rule.MetricKind);
            var kindName = KindNames.GetValueOrDefault(rule.MetricKind, rule.MetricKind.ToString());
            // A missing value never counts as a violation; otherwise reaching the threshold
            // exactly counts, e.g. 90 against a threshold of 90.
            var violation = value.HasValue && value.Value >= rule.Threshold;

            // Evaluate works on the rule's own state (ConsecutiveViolations is read back from it
            // for the alert text), which is why the rule is written back below.
            MetricAlertDecision decision = rule.Evaluate(violation, now);
            if (decision == MetricAlertDecision.None)
            {
                continue;
            }

            // A dispatch failure is caught per rule and recorded in Notes. It does not stop the
            // loop, and that rule is counted as neither alert nor recovery.
            try
            {
                if (decision == MetricAlertDecision.Alert)
                {
                    await SendAsync(rule, level: "告警", kindName: kindName,
                        titleCore: $"{kindName} 连续 {rule.ConsecutivePoints} 个采样点 ≥ {FormatValue(rule.Threshold, rule.MetricKind)}",
                        detail: $"最新采样（{now:MM-dd HH:mm:ss}，来源 {latest.Source}）{kindName} = {FormatValue(value, rule.MetricKind)}，" +
                                $"已连续 {rule.ConsecutiveViolations} 个点达到阈值 {rule.Threshold}，请关注。",
                        cancellationToken: cancellationToken);
                    result.AlertCount++;
                    result.Notes.Add($"{rule.Name}：触发告警");
                }
                else
                {
                    await SendAsync(rule, level: "已恢复", kindName: kindName,
                        titleCore: $"{kindName} 回落到阈值以下",
                        detail: $"最新采样（{now:MM-dd HH:mm:ss}，来源 {latest.Source}）{kindName} = {FormatValue(value, rule.MetricKind)}，" +
                                $"已低于阈值 {rule.Threshold}，告警解除。",
                        cancellationToken: cancellationToken);
                    result.RecoverCount++;
                    result.Notes.Add($"{rule.Name}：已恢复");
                }
            }
            catch (Exception ex)
            {
                result.Notes.Add($"{rule.Name}：消息发送异常 {ex.Message}");
            }

            // Reached only for rules whose decision was Alert or Recover, whether or not sending
            // succeeded.
            await _ruleRepository.UpdateAsync(rule, cancellationToken: cancellationToken);
        }

        await uow.CompleteAsync(cancellationToken);
        // Counts every enabled rule read, including those that produced no decision.
        result.EvaluatedCount = rules.Count;
        return result;
    }

    private async Task<MetricSample?> FindLatestSampleAsync(CancellationToken cancellationToken)
    {
        IQueryable<MetricSample> queryable = await _sampleRepository.GetQueryableAsync();
        // Newest sample by SampledAt over all sources; Take(1) keeps the query to a single row.
        List<MetricSample> list = await _asyncExecuter.ToListAsync(
            queryable.OrderByDescending(x => x.SampledAt).Take(1),
            cancellationToken);
        return list.FirstOrDefault();
    }

    /// <summary>消息中心发送：站内信进收件人 inbox，规则配了额外接收人 / 企业微信 Webhook 时走次要通道。</summary>
    private async Task SendAsync(MetricAlertRule rule, string level, string kindName, string titleCore, string detail,
        CancellationToken cancellationToken)
    {
        // A channel is added only when the rule's field is not blank, so a rule with neither
        // setting sends an empty map and only the inbox message.
        var secondaries = new Dictionary<MessageChannel, string>();
        if (!rule.EmailReceiver.IsNullOrWhiteSpace())
        {
            secondaries[MessageChannel.Email] = rule.EmailReceiver;
        }

        if (!rule.WeComWebhook.IsNullOrWhiteSpace())
        {
            secondaries[MessageChannel.WeCom] = rule.WeComWebhook;
        }

        // A rule without ReceiverUserId sends an empty receiver string. The title is always the
        // rule name, a full-width colon, then titleCore.
        await _messageDispatcher.SendAsync(new MessageSendRequest
        {
            TemplateCode = TemplateCode,
            Receiver = rule.ReceiverUserId?.ToString() ?? string.Empty,
            SecondaryReceivers = secondaries,
            Model =
            {
                ["level"] = level,
                ["title"] = rule.Name + "：" + titleCore,
                ["detail"] = detail
            }
        });
    }

    /// <summary>字符串化度量值：内存按 MB 显示，其余 0.1 精度。</summary>
    private static string FormatValue(double? value, MetricAlertKind kind)
    {
        // A null value prints as 无数据 in both the title and the detail.
        if (!value.HasValue)
        {
            return "无数据";
        }
        // Memory uses N0, which gives whole numbers with the culture's group separator, e.g. 2048
        // becomes "2,048 MB" under an English culture. Other kinds keep at most one decimal, so
        // 87.26 prints "87.3" and 12.0 prints "12".
        return kind == MetricAlertKind.WorkingSetMb ? $"{value.Value:N0} MB" : $"{value.Value:0.#}";
    }
}
