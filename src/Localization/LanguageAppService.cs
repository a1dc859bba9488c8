/*
 * Lists, creates, updates and deletes AppLanguage records for callers holding the languages
 * policy. Creation is delegated to LanguageManager, and disabling or deleting a language that is
 * currently enabled first runs LanguageManager.ValidateEnabledCountAsync. Each successful write is
 * followed by DbLanguageProvider.Invalidate. Any BusinessException thrown inside a write path goes
 * through ToFriendly, which swaps it for a localized UserFriendlyException when a matching
 * resource entry exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;

// ReSharper disable once CheckNamespace
namespace RenraTia.Localization
{
    /// <summary>
    /// Methods that also carry the Manage policy need both policies.
    /// </summary>
    [Authorize("RenraTia.Languages")]
    public class LanguageAppService : RenraTiaAppService, ILanguageAppService
    {
        private readonly IRepository<AppLanguage, Guid> _languageRepository;
        private readonly LanguageManager _languageManager;

        public LanguageAppService(
            IRepository<AppLanguage, Guid> languageRepository,
            LanguageManager languageManager)
        {
            _languageRepository = languageRepository;
            _languageManager = languageManager;
        }

        /// <summary>
        /// Loads every language and sorts in memory by DisplayName with the default string
        /// comparer.
        /// </summary>
        public async Task<List<LanguageDto>> GetListAsync()
        {
            var list = await _languageRepository.GetListAsync();
            return list
                .OrderBy(x => x.DisplayName)
                .Select(ToDto)
                .ToList();
        }

        [Authorize("RenraTia.Languages.Manage")]
        public async Task<LanguageDto> CreateAsync(CreateLanguageInput input)
        {
            try
            {
                // Both names are trimmed before LanguageManager sees them, so "  en " arrives as
                // "en".
                var language = await _languageManager.CreateAsync(
                    input.CultureName.Trim(),
                    input.DisplayName.Trim(),
                    input.IsEnabled);

                await _languageRepository.InsertAsync(language, autoSave: true);

                // Yeni kayıt sonrası resource cache'ini temizle
                DbLanguageProvider.Invalidate();

                return ToDto(language);
            }
            catch (BusinessException exception)
            {
                throw ToFriendly(exception);
            }
        }

        [Authorize("RenraTia.Languages.Manage")]
        public async Task<LanguageDto> UpdateAsync(Guid id, UpdateLanguageInput input)
        {
            // The lookup sits outside the try, so its exceptions bypass ToFriendly.
            var language = await _languageRepository.GetAsync(id);
            try
            {
                // The check runs only on an enabled-to-disabled change; resaving an already
                // disabled language or keeping one enabled skips it.
                if (!input.IsEnabled && language.IsEnabled)
                {
                    await _languageManager.ValidateEnabledCountAsync(id);
                }

                // CultureName is never changed here, only the display name and the flag.
                language.DisplayName = input.DisplayName.Trim();
                language.IsEnabled = input.IsEnabled;

                await _languageRepository.UpdateAsync(language, autoSave: true);

                DbLanguageProvider.Invalidate();

                return ToDto(language);
            }
            catch (BusinessException exception)
            {
                throw ToFriendly(exception);
            }
        }

        [Authorize("RenraTia.Languages.Manage")]
        public async Task DeleteAsync(Guid id)
        {
            // As in UpdateAsync, lookup failures are not translated.
            var language = await _languageRepository.GetAsync(id);
            try
            {
                // Deleting a disabled language never touches the enabled count, so no validation
                // is needed.
                if (language.IsEnabled)
                {
                    await _languageManager.ValidateEnabledCountAsync(id);
                }

                // With autoSave false the delete is written when the surrounding unit of work
                // completes.
                await _languageRepository.DeleteAsync(id, autoSave: false);

                DbLanguageProvider.Invalidate();
            }
            catch (BusinessException exception)
            {
                throw ToFriendly(exception);
            }
        }

        private static LanguageDto ToDto(AppLanguage language)
        {
            return new LanguageDto
            {
                Id = language.Id,
                CultureName = language.CultureName,
                DisplayName = language.DisplayName,
                IsEnabled = language.IsEnabled
            };
        }

        private Exception ToFriendly(BusinessException exception)
        {
            // Exceptions that are already user-facing, or that have no code to look up, are
            // returned unchanged.
            if (exception is IUserFriendlyException ||
                string.IsNullOrWhiteSpace(exception.Code))
            {
                return exception;
            }

            // Code "RenraTia:Languages:LastTwo" -> resource key "Languages:LastTwo"
            var code = exception.Code;
            // The ordinal prefix test is case-sensitive, so "renratia:X" or "Other:X" is used as
            // the key unchanged.
            var key = code.StartsWith("RenraTia:", StringComparison.Ordinal)
                ? code["RenraTia:".Length..]
                : code;

            var localized = L[key];
            // If the resource has no entry for the key, the original exception is returned.
            if (!localized.ResourceNotFound)
            {
                return new UserFriendlyException(localized.Value);
            }

            return exception;
        }
    }
}
