/*
 * The database overrides of a localization resource (AppLocalizationText rows). Added to every
 * resource after its JSON texts (AbpLocalizationOptions.GlobalContributors), so an override wins;
 * cached per resource and culture until Invalidate.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Localization;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace RenraTia.Localization;

public class DatabaseLocalizationResourceContributor : ILocalizationResourceContributor
{
    /// <summary>
    /// The cache is static, so all instances and all resources share it. The key is the resource
    /// name and culture joined by "|", for example "RenraTia|en".
    /// </summary>
    private static readonly ConcurrentDictionary<string, Dictionary<string, string>> Cache = new();

    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// This is set in Initialize. All lookups of this instance use it to choose both the cache key
    /// and the rows.
    /// </summary>
    private string _resourceName = null!;

    public DatabaseLocalizationResourceContributor(IServiceScopeFactory serviceScopeFactory)
    {
        _serviceScopeFactory = serviceScopeFactory;
    }

    /// <summary>
    /// The contributor reports itself as dynamic.
    /// </summary>
    public bool IsDynamic => true;

    /// <summary>
    /// Removes the one cached entry. The next GetTexts for that resource and culture reads the
    /// database again. A missing key is ignored.
    /// </summary>
    public static void Invalidate(string resourceName, string cultureName) => Cache.TryRemove(resourceName + "|" + cultureName, out _);

    public void Initialize(LocalizationResourceInitializationContext context) => _resourceName = context.Resource.ResourceName;

    /// <summary>
    /// Returns null when no override exists for the name, so the text from the other contributors
    /// stays in use.
    /// </summary>
    public LocalizedString? GetOrNull(string cultureName, string name)
        => GetTexts(cultureName).TryGetValue(name, out var value) ? new LocalizedString(name, value) : null;

    public void Fill(string cultureName, Dictionary<string, LocalizedString> dictionary)
    {
        foreach (var (name, value) in GetTexts(cultureName))
        {
            // Assigning by key replaces any entry already in the dictionary. This is how an
            // override wins over a JSON text with the same name.
            dictionary[name] = new LocalizedString(name, value);
        }
    }

    public Task FillAsync(string cultureName, Dictionary<string, LocalizedString> dictionary)
    {
        Fill(cultureName, dictionary);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns no cultures. The contributor only overrides texts and adds no cultures of its own.
    /// </summary>
    public Task<IEnumerable<string>> GetSupportedCulturesAsync() => Task.FromResult(Enumerable.Empty<string>());

    /// <summary>
    /// ConcurrentDictionary.GetOrAdd can run the factory more than once under concurrent first
    /// calls. Only one result is kept.
    /// </summary>
    private Dictionary<string, string> GetTexts(string cultureName)
        => Cache.GetOrAdd(_resourceName + "|" + cultureName, _ => Load(cultureName));

    /// <summary>Reads the committed overrides in a unit of work of its own, on the host database.</summary>
    private Dictionary<string, string> Load(string cultureName)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var services = scope.ServiceProvider;
        // Switches to the host (null tenant), so the rows are read from the host database whatever
        // tenant the request has.
        using var tenant = services.GetRequiredService<ICurrentTenant>().Change(null);
        // requiresNew opens a unit of work separate from any the caller already has.
        using var uow = services.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true);
        // The asynchronous query is waited on synchronously, because Fill and GetOrNull are
        // synchronous.
        var query = services.GetRequiredService<IRepository<AppLocalizationText, Guid>>().GetQueryableAsync().GetAwaiter().GetResult();
        // Name must be unique per resource and culture. ToDictionary throws on a duplicate key.
        return query.Where(x => x.ResourceName == _resourceName && x.CultureName == cultureName)
            .ToDictionary(x => x.Name, x => x.Value);
    }
}
