/*
 * DTOs and app service interfaces of the languages page and the localization texts page
 * (database overrides over the resource files).
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Localization;

public class LanguageDto
{
    public Guid Id { get; set; }
    public string CultureName { get; set; } = null!;
    public string DisplayName { get; set; } = null!;
    public bool IsEnabled { get; set; }
}

public class CreateLanguageInput
{
    /// <summary>
    /// [Required] rejects a null, empty or whitespace-only culture name at input validation.
    /// </summary>
    [Required]
    public string CultureName { get; set; } = null!;

    [Required]
    public string DisplayName { get; set; } = null!;

    /// <summary>
    /// Defaults to false, so a create request that omits it arrives with the language disabled.
    /// </summary>
    public bool IsEnabled { get; set; }
}

/// <summary>
/// Has no CultureName, so an update cannot change a language's culture through this input.
/// </summary>
public class UpdateLanguageInput
{
    [Required]
    public string DisplayName { get; set; } = null!;

    public bool IsEnabled { get; set; }
}

public interface ILanguageAppService : IApplicationService
{
    Task<List<LanguageDto>> GetListAsync();
    Task<LanguageDto> CreateAsync(CreateLanguageInput input);
    Task<LanguageDto> UpdateAsync(Guid id, UpdateLanguageInput input);
    Task DeleteAsync(Guid id);
}

/// <summary>
/// BaseValue and Value are separate strings. OverrideId is nullable beside the IsOverridden bool.
/// </summary>
public class LocalizationTextDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public string BaseValue { get; set; } = null!;
    public string Value { get; set; } = null!;
    public bool IsOverridden { get; set; }
    public Guid? OverrideId { get; set; }
}

/// <summary>
/// Resource and culture are both [Required]. Paging and Sorting come from
/// PagedAndSortedResultRequestDto, and OnlyNotOverridden is a bool that defaults to false.
/// </summary>
public class GetTextsInput : PagedAndSortedResultRequestDto
{
    [Required]
    public string ResourceName { get; set; } = null!;

    [Required]
    public string CultureName { get; set; } = null!;

    public string? Filter { get; set; }
    public bool OnlyNotOverridden { get; set; }
}

/// <summary>
/// CoveragePercent is a double, sitting beside the two int counts TotalBaseKeys and OverriddenKeys.
/// </summary>
public class CoverageDto
{
    public string ResourceName { get; set; } = null!;
    public string CultureName { get; set; } = null!;
    public int TotalBaseKeys { get; set; }
    public int OverriddenKeys { get; set; }
    public double CoveragePercent { get; set; }
}

/// <summary>
/// [Required] rejects a null, empty or whitespace-only Value, so SaveAsync cannot receive an empty
/// text through this input.
/// </summary>
public class SaveTextInput
{
    [Required]
    public string Value { get; set; } = null!;
}

/// <summary>
/// Input of ImportAsync, which returns an int.
/// </summary>
public class ImportTextInput
{
    [Required]
    public string ResourceName { get; set; } = null!;

    [Required]
    public string CultureName { get; set; } = null!;

    /// <summary>A flat JSON object of text name to text.</summary>
    [Required]
    public string Json { get; set; } = null!;
}

/// <summary>
/// Texts is a string-to-string dictionary, the same flat shape that ImportTextInput.Json describes.
/// </summary>
public class LocalizationTextsExportDto
{
    public string ResourceName { get; set; } = null!;
    public string CultureName { get; set; } = null!;
    public Dictionary<string, string> Texts { get; set; } = new();
}

public class RuntimeLanguageDto
{
    public string CultureName { get; set; } = null!;
    public string DisplayName { get; set; } = null!;
}

/// <summary>
/// Languages starts as an empty list and Overrides as an empty dictionary.
/// </summary>
public class LocalizationRuntimeDto
{
    public List<RuntimeLanguageDto> Languages { get; set; } = [];
    /// <summary>Overrides by "resource|culture", then by text name.</summary>
    public Dictionary<string, Dictionary<string, string>> Overrides { get; set; } = new();
}

/// <summary>
/// Texts are addressed by resource, culture and name strings rather than by id. SaveAsync and
/// ResetAsync return nothing.
/// </summary>
public interface ILocalizationTextAppService : IApplicationService
{
    Task<List<string>> GetResourcesAsync();
    Task<PagedResultDto<LocalizationTextDto>> GetTextsAsync(GetTextsInput input);
    Task<CoverageDto> GetCoverageAsync(string resourceName, string cultureName);
    Task<LocalizationTextDto> GetAsync(string resourceName, string cultureName, string name);
    Task SaveAsync(string resourceName, string cultureName, string name, SaveTextInput input);
    Task ResetAsync(string resourceName, string cultureName, string name);
    Task<LocalizationTextsExportDto> ExportAsync(string resourceName, string cultureName);
    Task<int> ImportAsync(ImportTextInput input);
    Task<LocalizationRuntimeDto> GetRuntimeDataAsync();
}
