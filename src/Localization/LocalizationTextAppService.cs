/*
 * Lets users read and edit the interface texts of each localization resource and culture, layering
 * overrides stored in the database over the base strings the localizer already knows. The read
 * methods merge the two sources by text name, ignoring case. Every public method except the
 * resource list and the runtime data first validates the resource and culture, and only then reads
 * anything. Writes go through the override repository and then call
 * DatabaseLocalizationResourceContributor.Invalidate for the affected resource and culture.
 * GetRuntimeDataAsync packs every stored override together with the enabled languages into one
 * anonymous payload for clients.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using RenraTia.Permissions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Localization;

namespace RenraTia.Localization;

/// <summary>
/// Every method needs the Languages.Default permission, the write methods also need
/// Languages.Manage, and the runtime data is open to anonymous callers.
/// </summary>
[Authorize(RenraTiaPermissions.Languages.Default)]
public class LocalizationTextAppService : RenraTiaAppService, ILocalizationTextAppService
{
    private readonly IRepository<AppLocalizationText, Guid> _textRepository;
    private readonly IRepository<AppLanguage, Guid> _languageRepository;
    private readonly IStringLocalizerFactory _stringLocalizerFactory;
    private readonly AbpLocalizationOptions _localizationOptions;

    public LocalizationTextAppService(
        IRepository<AppLocalizationText, Guid> textRepository,
        IRepository<AppLanguage, Guid> languageRepository,
        IStringLocalizerFactory stringLocalizerFactory,
        IOptions<AbpLocalizationOptions> localizationOptions)
    {
        _textRepository = textRepository;
        _languageRepository = languageRepository;
        _stringLocalizerFactory = stringLocalizerFactory;
        // Stores the options value once at construction, so resource lookups in this service all
        // use that one object.
        _localizationOptions = localizationOptions.Value;
    }

    public Task<List<string>> GetResourcesAsync()
    {
        // Completes synchronously: it returns every registered resource name, sorted with the
        // default string comparer.
        return Task.FromResult(_localizationOptions.Resources.Values
            .Select(x => x.ResourceName)
            .OrderBy(x => x)
            .ToList());
    }

    public async Task<PagedResultDto<LocalizationTextDto>> GetTextsAsync(GetTextsInput input)
    {
        ValidateResource(input.ResourceName);
        ValidateCulture(input.CultureName);

        // Loads base strings and stored overrides separately, so each row can show both its
        // original text and its effective text.
        var baseTexts = GetBaseTexts(input.ResourceName, input.CultureName);
        var overrides = await LoadOverridesAsync(input.ResourceName, input.CultureName);

        var rows = new List<LocalizationTextDto>();
        var overrideIds = await GetOverrideIdsAsync(input.ResourceName, input.CultureName);
        // Walks the union of base names and override names, ignoring case, so a name present in
        // both sources gives one row, and an override with no base string still gets a row with an
        // empty base value.
        foreach (var name in baseTexts.Keys.Concat(overrides.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var isOverridden = overrides.TryGetValue(name, out var overrideValue);
            var baseValue = baseTexts.TryGetValue(name, out var b) ? b : string.Empty;
            // The effective value is the override when one exists and the base string otherwise.
            var value = isOverridden ? overrideValue! : baseValue;

            if (input.OnlyNotOverridden && isOverridden) continue;
            // The filter matches the name, the base value or the effective value, ignoring case; a
            // blank filter keeps every row.
            if (!string.IsNullOrWhiteSpace(input.Filter) &&
                !name.Contains(input.Filter!, StringComparison.OrdinalIgnoreCase) &&
                !baseValue.Contains(input.Filter!, StringComparison.OrdinalIgnoreCase) &&
                !value!.Contains(input.Filter!, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            rows.Add(new LocalizationTextDto
            {
                Id = overrideIds.TryGetValue(name, out var oid) ? oid : Guid.Empty,
                Name = name,
                BaseValue = baseValue,
                Value = value!,
                IsOverridden = isOverridden,
                OverrideId = overrideIds.TryGetValue(name, out var overrideId) ? overrideId : null
            });
        }

        IOrderedEnumerable<LocalizationTextDto> ordered;
        if (!string.IsNullOrWhiteSpace(input.Sorting))
        {
            var sortParts = input.Sorting!.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var descending = sortParts.Length > 1 && sortParts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
            Func<LocalizationTextDto, string> sortKey = sortParts[0].ToLowerInvariant() switch
            {
                "value" => x => x.Value,
                "basevalue" => x => x.BaseValue,
                _ => x => x.Name
            };
            ordered = descending ? rows.OrderByDescending(sortKey) : rows.OrderBy(sortKey);
        }
        else
        {
            ordered = rows.OrderBy(x => x.Name);
        }

        // The total counts the rows that passed the filters, before paging, so with 35 matching
        // rows, SkipCount 20 and MaxResultCount 10 the page holds rows 21 to 30 and the total
        // stays 35.
        var totalCount = ordered.Count();
        var items = ordered
            .Skip(input.SkipCount)
            .Take(input.MaxResultCount)
            .ToList();

        return new PagedResultDto<LocalizationTextDto>(totalCount, items);
    }

    public async Task<CoverageDto> GetCoverageAsync(string resourceName, string cultureName)
    {
        ValidateResource(resourceName);
        ValidateCulture(cultureName);

        var baseTexts = GetBaseTexts(resourceName, cultureName);
        var overrides = await LoadOverridesAsync(resourceName, cultureName);
        var total = baseTexts.Count;
        var overridden = overrides.Count;
        // Worked example: 40 base keys with 10 overrides gives 25.0. A resource with no base keys
        // reports 100.
        var percent = total == 0 ? 100d : Math.Round(overridden * 100d / total, 1);
        return new CoverageDto
        {
            ResourceName = resourceName,
            CultureName = cultureName,
            TotalBaseKeys = total,
            OverriddenKeys = overridden,
            CoveragePercent = percent
        };
    }

    public async Task<LocalizationTextDto> GetAsync(string resourceName, string cultureName, string name)
    {
        ValidateResource(resourceName);
        ValidateCulture(cultureName);

        var baseTexts = GetBaseTexts(resourceName, cultureName);
        var entity = (await _textRepository.GetQueryableAsync())
            .FirstOrDefault(x => x.ResourceName == resourceName
                && x.CultureName == cultureName
                && x.Name == name);

        // A name with no base string leaves baseValue null, which then becomes an empty string.
        baseTexts.TryGetValue(name, out var baseValue);

        return new LocalizationTextDto
        {
            Id = entity?.Id ?? Guid.Empty,
            Name = name,
            BaseValue = baseValue ?? string.Empty,
            Value = entity?.Value ?? baseValue ?? string.Empty,
            IsOverridden = entity != null,
            OverrideId = entity?.Id
        };
    }

    [Authorize(RenraTiaPermissions.Languages.Manage)]
    public async Task SaveAsync(string resourceName, string cultureName, string name, SaveTextInput input)
    {
        ValidateResource(resourceName);
        ValidateCulture(cultureName);
        // Names must be non-blank and at most 256 characters long; ImportAsync uses the same
        // length limit.
        Check.NotNullOrWhiteSpace(name, nameof(name), 256);

        var entity = (await _textRepository.GetQueryableAsync())
            .FirstOrDefault(x => x.ResourceName == resourceName
                && x.CultureName == cultureName
                && x.Name == name);

        // Updates the existing override for this resource, culture and name, or inserts a new one,
        // so each such triple has at most one stored row.
        if (entity != null)
        {
            entity.SetValue(input.Value);
            await _textRepository.UpdateAsync(entity, autoSave: true);
        }
        else
        {
            await _textRepository.InsertAsync(new AppLocalizationText(
                GuidGenerator.Create(),
                resourceName,
                cultureName,
                name,
                input.Value), autoSave: true);
        }

        // Runs after the save, so this resource and culture are flagged as changed only once the
        // new value is written.
        DatabaseLocalizationResourceContributor.Invalidate(resourceName, cultureName);
    }

    [Authorize(RenraTiaPermissions.Languages.Manage)]
    public async Task ResetAsync(string resourceName, string cultureName, string name)
    {
        ValidateResource(resourceName);
        ValidateCulture(cultureName);

        var entity = (await _textRepository.GetQueryableAsync())
            .FirstOrDefault(x => x.ResourceName == resourceName
                && x.CultureName == cultureName
                && x.Name == name);
        // Resetting a text that has no override does nothing and does not call Invalidate.
        if (entity != null)
        {
            await _textRepository.DeleteAsync(entity);
            DatabaseLocalizationResourceContributor.Invalidate(resourceName, cultureName);
        }
    }

    public async Task<LocalizationTextsExportDto> ExportAsync(string resourceName, string cultureName)
    {
        ValidateResource(resourceName);
        ValidateCulture(cultureName);

        var baseTexts = GetBaseTexts(resourceName, cultureName);
        var overrides = await LoadOverridesAsync(resourceName, cultureName);
        // Starts from a copy of the base strings, ignoring case, then writes each override over
        // the matching name, so the export holds the effective value of every known text.
        var merged = new Dictionary<string, string>(baseTexts, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in overrides)
        {
            merged[key] = value;
        }

        return new LocalizationTextsExportDto
        {
            ResourceName = resourceName,
            CultureName = cultureName,
            Texts = merged
        };
    }

    [Authorize(RenraTiaPermissions.Languages.Manage)]
    public async Task<int> ImportAsync(ImportTextInput input)
    {
        ValidateResource(input.ResourceName);
        ValidateCulture(input.CultureName);

        Dictionary<string, string?> incoming;
        try
        {
            // The JSON must be a flat object of name-to-text pairs. Input that is not valid JSON,
            // or the JSON literal null, ends in a BusinessException.
            incoming = JsonSerializer.Deserialize<Dictionary<string, string?>>(input.Json)
                ?? throw new BusinessException("RenraTia:Localization:InvalidResourceName");
        }
        catch (JsonException)
        {
            throw new BusinessException("RenraTia:Localization:InvalidResourceName");
        }

        var imported = 0;
        // Loads every existing override for this resource and culture in one query, keyed by name
        // ignoring case, so the loop can choose between update and insert without querying again.
        var existingByTextKey = (await _textRepository.GetQueryableAsync())
            .Where(x => x.ResourceName == input.ResourceName
                && x.CultureName == input.CultureName)
            .ToList()
            .ToDictionary(x => x.Name, x => x, StringComparer.OrdinalIgnoreCase);

        foreach (var (name, value) in incoming)
        {
            // Entries with a blank name or a name over 256 characters are skipped silently and are
            // not counted.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 256)
            {
                continue;
            }

            // Blank or null values and values over 8192 characters are skipped too, so an import
            // can never clear an override.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 8192)
            {
                continue;
            }

            if (existingByTextKey.TryGetValue(name, out var entity))
            {
                entity.SetValue(value);
                await _textRepository.UpdateAsync(entity, autoSave: true);
            }
            else
            {
                var inserted = new AppLocalizationText(
                    GuidGenerator.Create(),
                    input.ResourceName,
                    input.CultureName,
                    name,
                    value);
                await _textRepository.InsertAsync(inserted, autoSave: true);
                existingByTextKey[name] = inserted;
            }

            // The returned count covers only the entries that were actually written.
            imported++;
        }

        // Called once after the whole batch, even when nothing was imported.
        DatabaseLocalizationResourceContributor.Invalidate(input.ResourceName, input.CultureName);
        return imported;
    }

    [AllowAnonymous]
    public async Task<LocalizationRuntimeDto> GetRuntimeDataAsync()
    {
        var languages = await _languageRepository.GetListAsync(x => x.IsEnabled);
        // Loads every stored override across all resources and cultures, not just the enabled
        // languages.
        var textsList = await _textRepository.GetListAsync();

        var overrides = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var text in textsList)
        {
            // Groups the overrides under a composite key of resource and culture joined by a pipe,
            // for example "Main|de" maps to that culture's name-to-text pairs; both levels ignore
            // case.
            var key = text.ResourceName + "|" + text.CultureName;
            if (!overrides.TryGetValue(key, out var bag))
            {
                bag = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                overrides[key] = bag;
            }

            bag[text.Name] = text.Value;
        }

        return new LocalizationRuntimeDto
        {
            Languages = languages
                .OrderBy(x => x.DisplayName)
                .Select(x => new RuntimeLanguageDto
                {
                    CultureName = x.CultureName,
                    DisplayName = x.DisplayName
                })
                .ToList(),
            Overrides = overrides
        };
    }

    private Dictionary<string, string> GetBaseTexts(string resourceName, string cultureName)
    {
        // Indexes Resources directly, so callers must have passed ValidateResource first, or an
        // unknown name throws here.
        var resourceBase = _localizationOptions.Resources[resourceName];

        // Uses the resource's declared type when it is a LocalizationResource and the object's own
        // runtime type otherwise, since the localizer factory creates localizers from a type.
        var resourceType = resourceBase is LocalizationResource lr
            ? lr.ResourceType
            : resourceBase.GetType();

        using var cultureScope = CultureHelper.Use(cultureName);
        var localizer = (IAbpStringLocalizer)_stringLocalizerFactory.Create(resourceType);
        // Reads all strings including parent cultures, but without base localizers or dynamic
        // contributors.
        var strings = localizer.GetAllStrings(true, false, false);
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in strings)
        {
            // Assigning instead of calling Add means that when two entries differ only by case,
            // the later one wins rather than throwing.
            dict[s.Name] = s.Value;
        }

        return dict;
    }

    private async Task<IReadOnlyDictionary<string, string>> LoadOverridesAsync(string resourceName, string cultureName)
    {
        var query = await _textRepository.GetQueryableAsync();
        // Selects only the name and value, so whole entities are not loaded for the lookup.
        var rows = query
            .Where(x => x.ResourceName == resourceName && x.CultureName == cultureName)
            .Select(x => new { x.Name, x.Value })
            .ToList();
        return rows.ToDictionary(x => x.Name, x => x.Value, StringComparer.OrdinalIgnoreCase);
    }

    private async Task<Dictionary<string, Guid>> GetOverrideIdsAsync(string resourceName, string cultureName)
    {
        var query = await _textRepository.GetQueryableAsync();
        // Maps each overridden name, ignoring case, to its row Id; GetTextsAsync uses it to fill
        // Id and OverrideId.
        return query
            .Where(x => x.ResourceName == resourceName && x.CultureName == cultureName)
            .Select(x => new { x.Id, x.Name })
            .ToList()
            .ToDictionary(x => x.Name, x => x.Id, StringComparer.OrdinalIgnoreCase);
    }

    private void ValidateResource(string resourceName)
    {
        // The resource name must match a registered localization resource exactly.
        if (!_localizationOptions.Resources.ContainsKey(resourceName))
        {
            throw new BusinessException("RenraTia:Localization:InvalidResourceName");
        }
    }

    private static void ValidateCulture(string cultureName)
    {
        try
        {
            // Asks the runtime for the culture only to check that it exists; the result is
            // discarded. Only CultureNotFoundException becomes a business error, so any other
            // exception from this call passes through unchanged.
            _ = CultureInfo.GetCultureInfo(cultureName);
        }
        catch (CultureNotFoundException)
        {
            throw new BusinessException("RenraTia:Localization:InvalidCultureName");
        }
    }
}
