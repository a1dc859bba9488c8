/*
 * The languages the program offers (ILanguageProvider, read by the request localization): the
 * enabled AppLanguage rows, or the configured languages while none is enabled; cached until
 * Invalidate.
 */
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Localization;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace RenraTia.Localization;

public class DbLanguageProvider : ILanguageProvider, ITransientDependency
{
    /// <summary>
    /// The list is static and volatile, shared by every instance (the class is transient). Null
    /// means it is not loaded yet or has been invalidated.
    /// </summary>
    private static volatile IReadOnlyList<LanguageInfo>? _languages;

    private readonly IRepository<AppLanguage, Guid> _languageRepository;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly ICurrentTenant _currentTenant;
    private readonly AbpLocalizationOptions _options;

    public DbLanguageProvider(IRepository<AppLanguage, Guid> languageRepository, IUnitOfWorkManager unitOfWorkManager,
        ICurrentTenant currentTenant, IOptions<AbpLocalizationOptions> options)
    {
        _languageRepository = languageRepository;
        _unitOfWorkManager = unitOfWorkManager;
        _currentTenant = currentTenant;
        _options = options.Value;
    }

    /// <summary>
    /// Clears the cached list. The next GetLanguagesAsync reads the rows again.
    /// </summary>
    public static void Invalidate() => _languages = null;

    public async Task<IReadOnlyList<LanguageInfo>> GetLanguagesAsync()
    {
        // Once a list has been built, it is returned without touching the database.
        if (_languages is { } cached)
        {
            return cached;
        }
        // The languages are read from the host database in a unit of work of their own, whatever
        // tenant the request has.
        using (_currentTenant.Change(null))
        using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
        {
            // Only enabled rows are used, ordered by DisplayName. CultureName serves as both the
            // culture and the UI culture.
            var languages = (await _languageRepository.GetListAsync(x => x.IsEnabled))
                .OrderBy(x => x.DisplayName)
                .Select(x => new LanguageInfo(x.CultureName, x.CultureName, x.DisplayName))
                .ToList();
            await uow.CompleteAsync();
            // With no enabled row, the configured AbpLocalizationOptions.Languages are returned
            // instead. That fallback is cached too, until Invalidate.
            return _languages = languages.Count > 0 ? languages : _options.Languages;
        }
    }
}
