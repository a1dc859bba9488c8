/*
 * DTOs and the app service interface of the numbering rules page.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Services;

namespace RenraTia.Platform.Numbering;

/// <summary>
/// Each rule carries the Default* values next to Prefix, SequenceLength and Period, with
/// HasOverride beside them, so both sets of values arrive together. Sample and Remark are nullable.
/// </summary>
public class NumberingRuleDto
{
    public string BizCode { get; set; } = null!;
    public string DefaultPrefix { get; set; } = null!;
    public int DefaultSequenceLength { get; set; }
    public NumberingPeriod DefaultPeriod { get; set; }
    public bool HasOverride { get; set; }
    public bool IsEnabled { get; set; }
    public string Prefix { get; set; } = null!;
    public int SequenceLength { get; set; }
    public NumberingPeriod Period { get; set; }
    public string? Remark { get; set; }
    public string? Sample { get; set; }
}

/// <summary>
/// BizCode must be present and non-empty. The StringLength and Range annotations pass when the
/// value is null, so Prefix, SequenceLength and Period may all be left out. When SequenceLength is
/// given it must lie between 1 and 12, so 0 or 13 fails validation. A given Prefix may hold at most
/// 16 characters.
/// </summary>
public class SaveNumberingRuleDto
{
    [Required]
    public string BizCode { get; set; } = null!;
    [StringLength(16)]
    public string? Prefix { get; set; }
    [Range(1, 12)]
    public int? SequenceLength { get; set; }
    public NumberingPeriod? Period { get; set; }
    public bool IsEnabled { get; set; }
    [StringLength(256)]
    public string? Remark { get; set; }
}

/// <summary>
/// SaveAsync takes every rule in one call through this list, which starts empty.
/// </summary>
public class SaveNumberingRulesDto
{
    public List<SaveNumberingRuleDto> Rules { get; set; } = new();
}

/// <summary>
/// PreviewAsync returns this type for one BizCode. It holds a PeriodKey, a Hint, and a Samples list
/// that starts empty.
/// </summary>
public class NumberingPreviewDto
{
    public string BizCode { get; set; } = null!;
    public string PeriodKey { get; set; } = null!;
    public string Hint { get; set; } = null!;
    public List<string> Samples { get; set; } = new();
}

public interface INumberingRuleAppService : IApplicationService
{
    Task<List<NumberingRuleDto>> GetListAsync();
    Task SaveAsync(SaveNumberingRulesDto input);
    Task<NumberingPreviewDto> PreviewAsync(string bizCode);
}
