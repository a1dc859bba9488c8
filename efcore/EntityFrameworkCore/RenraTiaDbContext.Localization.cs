/*
 * Localization tables: UI languages and the overridden texts.
 */
using Microsoft.EntityFrameworkCore;
using RenraTia.Localization;

namespace RenraTia.EntityFrameworkCore;

public partial class RenraTiaDbContext
{
    public DbSet<AppLanguage> AppLanguages { get; set; } = null!;
    public DbSet<AppLocalizationText> AppLocalizationTexts { get; set; } = null!;
}
