/*
 * Lists, saves and previews document numbering rules by merging built-in catalog defaults with
 * stored overrides. The next sequence value is read from the NumberSequence row for the current
 * period bucket and never written here, so samples and previews consume no numbers. Listing runs
 * one sequence lookup for each catalog entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Platform;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Numbering;

/// <summary>
/// 编号规则管理实现：目录内置默认值 + 租户覆盖值合并展开；预览按真实周期取下一序号，不推进计数器。
/// </summary>
[Authorize("RenraTia.NumberingRules")]
public class NumberingRuleAppService : RenraTiaAppService, INumberingRuleAppService
{
    private readonly NumberingRulesStore _rulesStore;
    private readonly IRepository<NumberSequence, Guid> _sequenceRepository;
    private readonly IClock _clock;

    public NumberingRuleAppService(
        NumberingRulesStore rulesStore,
        IRepository<NumberSequence, Guid> sequenceRepository,
        IClock clock)
    {
        _rulesStore = rulesStore;
        _sequenceRepository = sequenceRepository;
        _clock = clock;
    }

    public async Task<List<NumberingRuleDto>> GetListAsync()
    {
        var overrides = await _rulesStore.GetOverridesAsync();
        var result = new List<NumberingRuleDto>();

        foreach (var descriptor in NumberingRuleCatalog.All)
        {
            // Overrides whose BizCode is not in the catalog are never listed, and the catalog
            // order sets the result order.
            var overrideRule = overrides.FirstOrDefault(x => x.BizCode == descriptor.BizCode);
            // An override's values show whenever the override exists, enabled or not. A field
            // falls back to the catalog default only when there is no override or that field is
            // null; IsEnabled only reports the flag.
            var effective = overrideRule != null && overrideRule.IsEnabled ? overrideRule : null;
            var dto = new NumberingRuleDto
            {
                BizCode = descriptor.BizCode,
                DefaultPrefix = descriptor.Prefix,
                DefaultSequenceLength = descriptor.SequenceLength,
                DefaultPeriod = descriptor.Period,
                HasOverride = overrideRule != null,
                IsEnabled = overrideRule?.IsEnabled ?? false,
                Prefix = effective?.Prefix ?? overrideRule?.Prefix ?? descriptor.Prefix,
                SequenceLength = effective?.SequenceLength ?? overrideRule?.SequenceLength ?? descriptor.SequenceLength,
                Period = effective?.Period ?? overrideRule?.Period ?? descriptor.Period,
                Remark = overrideRule?.Remark
            };
            // The sample uses the merged values, so a disabled override still shows its own prefix
            // and length. A failed sample leaves Sample null.
            dto.Sample = await BuildSampleAsync(dto.BizCode, dto.Prefix, dto.SequenceLength, dto.Period);
            result.Add(dto);
        }

        return result;
    }

    public async Task SaveAsync(SaveNumberingRulesDto input)
    {
        // The projection is deferred; the store enumerates it while saving.
        var rules = input.Rules.Select(x => new NumberingRule
        {
            BizCode = x.BizCode,
            Prefix = x.Prefix,
            SequenceLength = x.SequenceLength,
            Period = x.Period,
            IsEnabled = x.IsEnabled,
            Remark = x.Remark
        });
        await _rulesStore.SaveAsync(rules);
    }

    public async Task<NumberingPreviewDto> PreviewAsync(string bizCode)
    {
        // An unknown code throws BusinessException RenraTia:NumberingRuleUnknownBizCode, with the
        // code attached as bizCode data.
        var descriptor = NumberingRuleCatalog.Find(bizCode)
            ?? throw new Volo.Abp.BusinessException("RenraTia:NumberingRuleUnknownBizCode")
                .WithData("bizCode", bizCode);

        var overrideRule = await _rulesStore.FindEffectiveAsync(bizCode);
        var prefix = overrideRule?.Prefix ?? descriptor.Prefix;
        var length = overrideRule?.SequenceLength ?? descriptor.SequenceLength;
        var period = overrideRule?.Period ?? descriptor.Period;
        var periodKey = NumberingPeriodKey.From(period, _clock.Now);

        // Preview 按真实周期跑：下一序号 = 预览周期桶的当前值+1
        var nextValue = await GetNextValueAsync(bizCode, period);

        // For NumberingPeriod.None the reported PeriodKey is an empty string, while Format below
        // still receives the computed key.
        var result = new NumberingPreviewDto
        {
            BizCode = bizCode,
            PeriodKey = period == NumberingPeriod.None ? string.Empty : periodKey,
            Hint = L["Numbering:PreviewHint"]
        };
        // Produces three consecutive numbers from the next value; for example, a bucket whose
        // CurrentValue is 41 yields samples for 42, 43 and 44.
        for (var i = 0; i < 3; i++)
        {
            result.Samples.Add(NumberingPeriodKey.Format(prefix, period, periodKey, nextValue + i, length));
        }

        return result;
    }

    private async Task<long> GetNextValueAsync(string bizCode, NumberingPeriod period)
    {
        var periodKey = NumberingPeriodKey.From(period, _clock.Now);
        var sequence = await _sequenceRepository.FirstOrDefaultAsync(x => x.BizCode == bizCode && x.Period == periodKey);
        // With no sequence row for this BizCode and period key, nothing has been issued yet, so
        // the next value is 1.
        return (sequence?.CurrentValue ?? 0) + 1;
    }

    /// <summary>样例生成失败（未注册 BizCode / 取号器未就绪）以空样例降级，不阻断列表展示。</summary>
    private async Task<string> BuildSampleAsync(string bizCode, string prefix, int length, NumberingPeriod period)
    {
        try
        {
            var periodKey = NumberingPeriodKey.From(period, _clock.Now);
            var nextValue = await GetNextValueAsync(bizCode, period);
            return NumberingPeriodKey.Format(prefix, period, periodKey, nextValue, length);
        }
        catch (Exception)
        {
            // Any exception while computing the key, reading the sequence or formatting yields
            // null, so the listing still returns.
            return null!;
        }
    }
}
