/*
 * The rules of the UI languages: a language names a known culture once, and at least two
 * languages stay enabled.
 */
using System.Globalization;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace RenraTia.Localization;

public class LanguageManager : DomainService
{
    private readonly IRepository<AppLanguage, Guid> _languageRepository;

    public LanguageManager(IRepository<AppLanguage, Guid> languageRepository)
    {
        _languageRepository = languageRepository;
    }

    /// <summary>Builds a new language; the caller inserts it.</summary>
    public virtual async Task<AppLanguage> CreateAsync(string cultureName, string displayName, bool isEnabled)
    {
        try
        {
            _ = CultureInfo.GetCultureInfo(cultureName);
        }
        catch (CultureNotFoundException)
        {
            throw new BusinessException("RenraTia:Localization:InvalidCultureName");
        }
        if (await _languageRepository.AnyAsync(x => x.CultureName == cultureName))
        {
            throw new BusinessException("RenraTia:Languages:DuplicateCulture");
        }
        return new AppLanguage(GuidGenerator.Create(), cultureName, displayName, isEnabled);
    }

    /// <summary>Called before the enabled language <paramref name="id"/> is disabled or deleted.</summary>
    public virtual async Task ValidateEnabledCountAsync(Guid id)
    {
        if (await _languageRepository.CountAsync(x => x.IsEnabled && x.Id != id) < 2)
        {
            throw new BusinessException("RenraTia:Languages:LastTwo");
        }
    }
}
