/*
 * Document numbering: the period a sequence restarts in, the per-tenant counter row of one business
 * code and period, the built-in catalog of numbered documents, and how a number is written
 * (prefix + period key + zero-padded value, e.g. STU20250801 0007 -> "STU202508010007").
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Numbering;

public enum NumberingPeriod
{
    None = 0,
    Day = 1,
    Month = 2,
    Year = 3
}

public class NumberSequence : AggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string BizCode { get; protected set; } = null!;
    /// <summary>The period key (NumberingPeriodKey.From), "ALL" for sequences that never restart.</summary>
    public virtual string Period { get; protected set; } = null!;
    public virtual long CurrentValue { get; protected set; }

    protected NumberSequence()
    {
    }

    public NumberSequence(Guid id, string bizCode, string period) : base(id)
    {
        BizCode = bizCode;
        Period = period;
    }

    public long Next() => ++CurrentValue;
}

public record NumberingRuleDescriptor(string BizCode, string Prefix, int SequenceLength, NumberingPeriod Period);

/// <summary>The documents the program numbers, with the defaults their callers use.</summary>
public static class NumberingRuleCatalog
{
    public static IReadOnlyList<NumberingRuleDescriptor> All { get; } =
    [
        new("Course", "CRS", 4, NumberingPeriod.None),
        new("CourseClass", "CLS", 4, NumberingPeriod.Day),
        new("Student", "STU", 4, NumberingPeriod.Day),
        new("ConsumptionAdjust", "JTA", 4, NumberingPeriod.Day)
    ];

    public static NumberingRuleDescriptor? Find(string bizCode) => All.FirstOrDefault(x => x.BizCode == bizCode);
}

public static class NumberingPeriodKey
{
    public static string From(NumberingPeriod period, DateTime now) => period switch
    {
        NumberingPeriod.Day => now.ToString("yyyyMMdd"),
        NumberingPeriod.Month => now.ToString("yyyyMM"),
        NumberingPeriod.Year => now.ToString("yyyy"),
        _ => "ALL"
    };

    public static string Format(string prefix, NumberingPeriod period, string periodKey, long value, int sequenceLength)
        => prefix + (period == NumberingPeriod.None ? string.Empty : periodKey) + value.ToString().PadLeft(sequenceLength, '0');
}
