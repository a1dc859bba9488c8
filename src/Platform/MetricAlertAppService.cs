/*
 * Handles alert-rule administration behind the RenraTia.SystemMonitor policy: it lists, creates,
 * updates and deletes MetricAlertRule entities, runs the evaluator on demand, and reads recent
 * alert messages from the message log. Create and update both run Validate before touching the
 * repository. Both save with autoSave, so the returned DTO reflects a stored rule. Listing maps
 * rules to DTOs and then fills in receiver user names in a second pass. Message listing works out
 * each entry's level from its subject prefix, not from a stored field.
 */
using RenraTia.Platform.Monitoring;
using RenraTia.Platform.Messaging;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace RenraTia.Platform;

[Authorize("RenraTia.SystemMonitor")]
public class MetricAlertAppService : RenraTiaAppService, IMetricAlertAppService
{
    private readonly IRepository<MetricAlertRule, Guid> _ruleRepository;
    private readonly IRepository<MetricSample, Guid> _sampleRepository;
    private readonly IRepository<MessageLog, Guid> _messageLogRepository;
    private readonly IIdentityUserRepository _userRepository;
    private readonly IMetricAlertEvaluator _evaluator;

    public MetricAlertAppService(
        IRepository<MetricAlertRule, Guid> ruleRepository,
        IRepository<MetricSample, Guid> sampleRepository,
        IRepository<MessageLog, Guid> messageLogRepository,
        IIdentityUserRepository userRepository,
        IMetricAlertEvaluator evaluator)
    {
        _ruleRepository = ruleRepository;
        _sampleRepository = sampleRepository;
        _messageLogRepository = messageLogRepository;
        _userRepository = userRepository;
        _evaluator = evaluator;
    }

    public virtual async Task<List<MetricAlertRuleDto>> GetListAsync()
    {
        var rules = await _ruleRepository.GetListAsync();
        // Descending on a bool puts enabled rules first, then sorts by name. ToDto leaves
        // ReceiverUserName empty, and FillReceiverNamesAsync fills it next.
        var dtos = rules.OrderByDescending(x => x.IsEnabled).ThenBy(x => x.Name).Select(ToDto).ToList();
        await FillReceiverNamesAsync(dtos);
        return dtos;
    }

    public virtual async Task<MetricAlertRuleDto> CreateAsync(SaveMetricAlertRuleDto input)
    {
        // Validate throws before the entity is built, so invalid input never reaches the
        // repository.
        Validate(input);
        // The int-to-enum cast relies on Validate having already checked Enum.IsDefined.
        var rule = new MetricAlertRule(
            GuidGenerator.Create(),
            input.Name.Trim(),
            (MetricAlertKind)input.MetricKind,
            input.Threshold,
            input.ConsecutivePoints,
            input.CooldownMinutes,
            input.ReceiverUserId,
            input.IsEnabled,
            input.EmailReceiver,
            input.WeComWebhook);
        await _ruleRepository.InsertAsync(rule, autoSave: true);
        // Unlike GetListAsync, this DTO carries no ReceiverUserName.
        return ToDto(rule);
    }

    public virtual async Task<MetricAlertRuleDto> UpdateAsync(Guid id, SaveMetricAlertRuleDto input)
    {
        Validate(input);
        // Validation runs before the lookup, so bad input fails even for an unknown id. GetAsync
        // throws when no rule has this id.
        var rule = await _ruleRepository.GetAsync(id);
        rule.SetDetails(
            input.Name.Trim(),
            (MetricAlertKind)input.MetricKind,
            input.Threshold,
            input.ConsecutivePoints,
            input.CooldownMinutes,
            input.ReceiverUserId,
            input.IsEnabled,
            input.EmailReceiver,
            input.WeComWebhook);
        await _ruleRepository.UpdateAsync(rule, autoSave: true);
        // Runtime state such as ConsecutiveViolations and IsAlerting is returned as SetDetails
        // left it.
        return ToDto(rule);
    }

    public virtual async Task DeleteAsync(Guid id)
    {
        await _ruleRepository.DeleteAsync(id);
    }

    public virtual Task<MetricAlertEvaluateResultDto> EvaluateNowAsync()
    {
        return EvaluateCoreAsync();
    }

    public virtual async Task<List<MetricAlertMessageDto>> GetRecentMessagesAsync(int maxCount)
    {
        // Bounds the page size, so 0 becomes 1, 500 becomes 100 and 20 stays 20.
        var take = Math.Clamp(maxCount, 1, 100);
        var queryable = await _messageLogRepository.GetQueryableAsync();
        // Filtering, newest-first ordering and Take run in the query before any rows are
        // materialised.
        var logs = await AsyncExecuter.ToListAsync(
            queryable
                .Where(x => x.TemplateCode == MetricAlertEvaluator.TemplateCode)
                .OrderByDescending(x => x.CreationTime)
                .Take(take));
        // A null subject or content becomes empty. A subject with the recovery prefix gets the
        // recovery level, and anything else is reported as an alert. Status is sent as its enum
        // name.
        return logs.Select(x => new MetricAlertMessageDto
        {
            Id = x.Id,
            CreationTime = x.CreationTime,
            Subject = x.Subject ?? string.Empty,
            Content = x.Content ?? string.Empty,
            Level = (x.Subject ?? string.Empty).StartsWith("【已恢复】") ? "已恢复" : "告警",
            Status = x.Status.ToString()
        }).ToList();
    }

    private async Task<MetricAlertEvaluateResultDto> EvaluateCoreAsync()
    {
        // Counts and the latest sample time are copied unchanged, and Summary comes from the
        // evaluator result's ToSummary.
        var result = await _evaluator.EvaluateOnceAsync();
        return new MetricAlertEvaluateResultDto
        {
            EvaluatedCount = result.EvaluatedCount,
            AlertCount = result.AlertCount,
            RecoverCount = result.RecoverCount,
            LatestSampleTime = result.LatestSampleTime,
            Summary = result.ToSummary()
        };
    }

    private static MetricAlertRuleDto ToDto(MetricAlertRule rule)
    {
        return new MetricAlertRuleDto
        {
            Id = rule.Id,
            Name = rule.Name,
            MetricKind = (int)rule.MetricKind,
            Threshold = rule.Threshold,
            ConsecutivePoints = rule.ConsecutivePoints,
            CooldownMinutes = rule.CooldownMinutes,
            ReceiverUserId = rule.ReceiverUserId,
            EmailReceiver = rule.EmailReceiver,
            WeComWebhook = rule.WeComWebhook,
            IsEnabled = rule.IsEnabled,
            ConsecutiveViolations = rule.ConsecutiveViolations,
            IsAlerting = rule.IsAlerting,
            LastAlertTime = rule.LastAlertTime
        };
    }

    private async Task FillReceiverNamesAsync(List<MetricAlertRuleDto> dtos)
    {
        // Distinct means each user is looked up once, so three rules sharing one receiver cost one
        // FindAsync call.
        var ids = dtos.Where(x => x.ReceiverUserId.HasValue).Select(x => x.ReceiverUserId!.Value).Distinct().ToList();
        foreach (var id in ids)
        {
            var user = await _userRepository.FindAsync(id);
            // A receiver that no longer exists leaves ReceiverUserName unset rather than failing
            // the list.
            if (user is not null)
            {
                foreach (var dto in dtos.Where(x => x.ReceiverUserId == id))
                {
                    dto.ReceiverUserName = user.UserName;
                }
            }
        }
    }

    private static void Validate(SaveMetricAlertRuleDto input)
    {
        // Length is checked before CreateAsync and UpdateAsync trim the name, so surrounding
        // spaces count toward the 64-character limit.
        Check.NotNullOrWhiteSpace(input.Name, nameof(input.Name), 64);
        // Both ranges are inclusive: 1 to 30 points, and 0 to 1440 minutes, which is one day.
        Check.Range(input.ConsecutivePoints, nameof(input.ConsecutivePoints), 1, 30);
        Check.Range(input.CooldownMinutes, nameof(input.CooldownMinutes), 0, 1440);
        if (!Enum.IsDefined(typeof(MetricAlertKind), input.MetricKind))
        {
            throw new BusinessException("RenraTia:InvalidMetricKind")
                .WithData("Kind", input.MetricKind);
        }
        // Negative thresholds are always rejected. The 100 cap applies only to CpuPercent, so 120
        // fails for that kind but passes for any other.
        if (input.Threshold < 0 || (input.MetricKind == (int)MetricAlertKind.CpuPercent && input.Threshold > 100))
        {
            throw new BusinessException("RenraTia:InvalidThreshold")
                .WithData("Threshold", input.Threshold);
        }
        // The e-mail address is optional. When given, it is checked only for a length of 256 or
        // less and for containing '@'.
        if (!input.EmailReceiver.IsNullOrWhiteSpace())
        {
            Check.Length(input.EmailReceiver, nameof(input.EmailReceiver), 256);
            if (!input.EmailReceiver.Contains('@'))
            {
                throw new BusinessException("RenraTia:InvalidAlertEmailReceiver")
                    .WithData("Receiver", input.EmailReceiver);
            }
        }
        if (!input.WeComWebhook.IsNullOrWhiteSpace())
        {
            Check.Length(input.WeComWebhook, nameof(input.WeComWebhook), 512);
            // The case-insensitive "http" prefix accepts both http and https URLs.
            if (!input.WeComWebhook.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                throw new BusinessException("RenraTia:InvalidAlertWeComWebhook")
                    .WithData("Webhook", input.WeComWebhook);
            }
        }
    }
}
