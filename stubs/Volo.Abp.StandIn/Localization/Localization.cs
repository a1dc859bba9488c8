/*
 * Stand-in for Volo.Abp.Localization: resources registered in AbpLocalizationOptions, filled from
 * embedded JSON files ({"culture": "...", "texts": {...}}) and from dynamic contributors (database
 * overrides), read through IStringLocalizerFactory / IStringLocalizer with culture fallback.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Localization
{
    public interface ILocalizableString
    {
        LocalizedString Localize(IStringLocalizerFactory stringLocalizerFactory);
    }

    public class LocalizableString : ILocalizableString
    {
        public Type? ResourceType { get; }
        public string Name { get; }

        public LocalizableString(Type? resourceType, string name)
        {
            ResourceType = resourceType;
            Name = name;
        }

        public static LocalizableString Create<TResource>(string name) => new(typeof(TResource), name);

        public LocalizedString Localize(IStringLocalizerFactory stringLocalizerFactory)
            => ResourceType == null ? new LocalizedString(Name, Name, true) : stringLocalizerFactory.Create(ResourceType)[Name];
    }

    public class FixedLocalizableString : ILocalizableString
    {
        public string Value { get; }
        public FixedLocalizableString(string value) { Value = value; }
        public LocalizedString Localize(IStringLocalizerFactory stringLocalizerFactory) => new(Value, Value);
    }

    public class LanguageInfo
    {
        public string CultureName { get; set; } = null!;
        public string UiCultureName { get; set; } = null!;
        public string DisplayName { get; set; } = null!;
        public string? TwoLetterISOLanguageName { get; set; }

        public LanguageInfo() { }

        public LanguageInfo(string cultureName, string? uiCultureName = null, string? displayName = null)
        {
            CultureName = cultureName;
            UiCultureName = uiCultureName ?? cultureName;
            DisplayName = displayName ?? cultureName;
        }
    }

    public interface ILanguageProvider
    {
        Task<IReadOnlyList<LanguageInfo>> GetLanguagesAsync();
    }

    public class LocalizationResourceInitializationContext
    {
        public LocalizationResourceBase Resource { get; }
        public IServiceProvider ServiceProvider { get; }

        public LocalizationResourceInitializationContext(LocalizationResourceBase resource, IServiceProvider serviceProvider)
        {
            Resource = resource;
            ServiceProvider = serviceProvider;
        }
    }

    public interface ILocalizationResourceContributor
    {
        bool IsDynamic { get; }
        void Initialize(LocalizationResourceInitializationContext context);
        LocalizedString? GetOrNull(string cultureName, string name);
        void Fill(string cultureName, Dictionary<string, LocalizedString> dictionary);
        Task FillAsync(string cultureName, Dictionary<string, LocalizedString> dictionary);
        Task<IEnumerable<string>> GetSupportedCulturesAsync();
    }

    /// <summary>Texts of embedded JSON files whose resource names contain the given virtual path.</summary>
    public class JsonEmbeddedLocalizationResourceContributor : ILocalizationResourceContributor
    {
        private readonly Assembly _assembly;
        private readonly string _pathPart;
        private Dictionary<string, Dictionary<string, string>>? _texts;

        public JsonEmbeddedLocalizationResourceContributor(Assembly assembly, string virtualPath)
        {
            _assembly = assembly;
            _pathPart = virtualPath.Trim('/').Replace('/', '.');
        }

        public bool IsDynamic => false;

        /// <summary>
        /// This stub leaves Initialize empty and reads the assembly's manifest resources directly.
        /// ABP's JSON virtual-path contributor instead resolves the virtual file system in
        /// Initialize and reads its JSON files through it.
        /// </summary>
        public void Initialize(LocalizationResourceInitializationContext context) { }

        private Dictionary<string, Dictionary<string, string>> Texts => _texts ??= Load();

        private Dictionary<string, Dictionary<string, string>> Load()
        {
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in _assembly.GetManifestResourceNames()
                         .Where(n => n.Contains(_pathPart, StringComparison.OrdinalIgnoreCase) && n.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
            {
                using var stream = _assembly.GetManifestResourceStream(name)!;
                using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                var culture = document.RootElement.GetProperty("culture").GetString()!;
                var texts = result.TryGetValue(culture, out var existing) ? existing : result[culture] = new Dictionary<string, string>();
                foreach (var property in document.RootElement.GetProperty("texts").EnumerateObject())
                {
                    texts[property.Name] = property.Value.GetString() ?? string.Empty;
                }
            }
            return result;
        }

        public LocalizedString? GetOrNull(string cultureName, string name)
            => Texts.TryGetValue(cultureName, out var texts) && texts.TryGetValue(name, out var value)
                ? new LocalizedString(name, value)
                : null;

        public void Fill(string cultureName, Dictionary<string, LocalizedString> dictionary)
        {
            if (Texts.TryGetValue(cultureName, out var texts))
            {
                foreach (var (key, value) in texts)
                {
                    dictionary[key] = new LocalizedString(key, value);
                }
            }
        }

        public Task FillAsync(string cultureName, Dictionary<string, LocalizedString> dictionary)
        {
            Fill(cultureName, dictionary);
            return Task.CompletedTask;
        }

        public Task<IEnumerable<string>> GetSupportedCulturesAsync() => Task.FromResult<IEnumerable<string>>(Texts.Keys.ToList());
    }

    public class LocalizationResourceContributorList : List<ILocalizationResourceContributor>
    {
        public LocalizedString? GetOrNull(string cultureName, string name, bool includeDynamicContributors = true)
        {
            // Later contributors override earlier ones (dynamic database overrides are added last).
            foreach (var contributor in Enumerable.Reverse(this))
            {
                if (!includeDynamicContributors && contributor.IsDynamic)
                {
                    continue;
                }
                var value = contributor.GetOrNull(cultureName, name);
                if (value != null)
                {
                    return value;
                }
            }
            return null;
        }

        public void Fill(string cultureName, Dictionary<string, LocalizedString> dictionary, bool includeDynamicContributors = true)
        {
            foreach (var contributor in this)
            {
                if (includeDynamicContributors || !contributor.IsDynamic)
                {
                    contributor.Fill(cultureName, dictionary);
                }
            }
        }
    }

    public abstract class LocalizationResourceBase
    {
        public string ResourceName { get; }
        public string? DefaultCultureName { get; set; }
        public LocalizationResourceContributorList Contributors { get; } = new();
        public List<string> BaseResourceNames { get; } = [];

        protected LocalizationResourceBase(string resourceName, string? defaultCultureName)
        {
            ResourceName = resourceName;
            DefaultCultureName = defaultCultureName;
        }
    }

    public class LocalizationResource : LocalizationResourceBase
    {
        public Type ResourceType { get; }

        public LocalizationResource(Type resourceType, string? defaultCultureName = null)
            : base(LocalizationResourceNameAttribute.GetName(resourceType), defaultCultureName)
        {
            ResourceType = resourceType;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class LocalizationResourceNameAttribute : Attribute
    {
        public string Name { get; }
        public LocalizationResourceNameAttribute(string name) { Name = name; }

        public static string GetName(Type resourceType)
            => resourceType.GetCustomAttribute<LocalizationResourceNameAttribute>()?.Name ?? resourceType.FullName!;
    }

    public class LocalizationResourceDictionary : Dictionary<string, LocalizationResourceBase>
    {
        public LocalizationResource Add<TResource>(string? defaultCultureName = null)
        {
            var resource = new LocalizationResource(typeof(TResource), defaultCultureName);
            // This stub replaces a resource that is already registered under the same name. ABP's
            // LocalizationResourceDictionary.Add throws instead when that resource has been added
            // before.
            this[resource.ResourceName] = resource;
            return resource;
        }

        public LocalizationResource Get<TResource>() => (LocalizationResource)this[LocalizationResourceNameAttribute.GetName(typeof(TResource))];

        public LocalizationResourceBase? GetOrNull(Type resourceType)
            => this.GetOrDefault(LocalizationResourceNameAttribute.GetName(resourceType));
    }

    public static class LocalizationResourceExtensions
    {
        public static TResource AddVirtualJson<TResource>(this TResource resource, string virtualPath)
            where TResource : LocalizationResource
        {
            resource.Contributors.Add(new JsonEmbeddedLocalizationResourceContributor(resource.ResourceType.Assembly, virtualPath));
            return resource;
        }

        public static TResource AddBaseTypes<TResource>(this TResource resource, params Type[] types)
            where TResource : LocalizationResourceBase
        {
            resource.BaseResourceNames.AddRange(types.Select(LocalizationResourceNameAttribute.GetName));
            return resource;
        }
    }

    public class AbpLocalizationOptions
    {
        public LocalizationResourceDictionary Resources { get; } = new();
        public Type? DefaultResourceType { get; set; }
        public List<LanguageInfo> Languages { get; } = [];
        /// <summary>Contributor types added to every resource (resolved from the container).</summary>
        public List<Type> GlobalContributors { get; } = [];
    }

    public interface IAbpStringLocalizer : IStringLocalizer
    {
        IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures, bool includeBaseLocalizers, bool includeDynamicContributors);
        Task<IEnumerable<string>> GetSupportedCulturesAsync();
    }

    public class AbpStringLocalizerFactory : IStringLocalizerFactory, ISingletonDependency
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly AbpLocalizationOptions _options;
        private readonly ConcurrentDictionary<string, bool> _initialized = new();

        public AbpStringLocalizerFactory(IServiceProvider serviceProvider, IOptions<AbpLocalizationOptions> options)
        {
            _serviceProvider = serviceProvider;
            _options = options.Value;
        }

        public IStringLocalizer Create(Type resourceSource)
        {
            var resource = _options.Resources.GetOrNull(resourceSource);
            // A type that is not a registered resource gets a KeyStringLocalizer here, which
            // echoes each key back with ResourceNotFound set. The real ABP factory hands such
            // types, and unknown base names in the overload below, to the wrapped
            // ResourceManagerStringLocalizerFactory instead.
            return resource == null ? new KeyStringLocalizer() : CreateFor(resource);
        }

        public IStringLocalizer Create(string baseName, string location)
        {
            var resource = _options.Resources.GetOrDefault(baseName);
            return resource == null ? new KeyStringLocalizer() : CreateFor(resource);
        }

        public IAbpStringLocalizer CreateByResourceName(string resourceName) => CreateFor(_options.Resources[resourceName]);

        private IAbpStringLocalizer CreateFor(LocalizationResourceBase resource)
        {
            if (_initialized.TryAdd(resource.ResourceName, true))
            {
                foreach (var contributorType in _options.GlobalContributors)
                {
                    resource.Contributors.Add((ILocalizationResourceContributor)ActivatorUtilities.CreateInstance(_serviceProvider, contributorType));
                }
                var context = new LocalizationResourceInitializationContext(resource, _serviceProvider);
                foreach (var contributor in resource.Contributors)
                {
                    contributor.Initialize(context);
                }
            }
            var bases = resource.BaseResourceNames.Where(_options.Resources.ContainsKey).Select(n => CreateFor(_options.Resources[n])).ToList();
            return new AbpDictionaryBasedStringLocalizer(resource, bases);
        }
    }

    public class AbpDictionaryBasedStringLocalizer : IAbpStringLocalizer
    {
        private readonly LocalizationResourceBase _resource;
        private readonly List<IAbpStringLocalizer> _baseLocalizers;

        public AbpDictionaryBasedStringLocalizer(LocalizationResourceBase resource, List<IAbpStringLocalizer> baseLocalizers)
        {
            _resource = resource;
            _baseLocalizers = baseLocalizers;
        }

        public LocalizedString this[string name] => GetLocalizedString(name);

        public LocalizedString this[string name, params object[] arguments]
        {
            get
            {
                var value = GetLocalizedString(name);
                return new LocalizedString(name, string.Format(CultureInfo.CurrentCulture, value.Value, arguments), value.ResourceNotFound);
            }
        }

        private static IEnumerable<string> CultureChain(string cultureName)
        {
            for (var culture = CultureInfo.GetCultureInfo(cultureName); !string.IsNullOrEmpty(culture.Name); culture = culture.Parent)
            {
                yield return culture.Name;
            }
        }

        private LocalizedString GetLocalizedString(string name)
        {
            var cultures = CultureChain(CultureInfo.CurrentUICulture.Name).ToList();
            if (_resource.DefaultCultureName != null)
            {
                cultures.Add(_resource.DefaultCultureName);
            }
            foreach (var culture in cultures)
            {
                var value = _resource.Contributors.GetOrNull(culture, name);
                if (value != null)
                {
                    return value;
                }
            }
            foreach (var baseLocalizer in _baseLocalizers)
            {
                var value = baseLocalizer[name];
                if (!value.ResourceNotFound)
                {
                    return value;
                }
            }
            return new LocalizedString(name, name, true);
        }

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
            => GetAllStrings(includeParentCultures, true, true);

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures, bool includeBaseLocalizers, bool includeDynamicContributors)
        {
            var dictionary = new Dictionary<string, LocalizedString>();
            if (includeBaseLocalizers)
            {
                foreach (var baseLocalizer in _baseLocalizers)
                {
                    foreach (var value in baseLocalizer.GetAllStrings(includeParentCultures, true, includeDynamicContributors))
                    {
                        dictionary[value.Name] = value;
                    }
                }
            }
            var cultures = CultureChain(CultureInfo.CurrentUICulture.Name).ToList();
            if (!includeParentCultures)
            {
                cultures = cultures.Take(1).ToList();
            }
            else if (_resource.DefaultCultureName != null)
            {
                cultures.Add(_resource.DefaultCultureName);
            }
            cultures.Reverse();
            foreach (var culture in cultures.Distinct())
            {
                _resource.Contributors.Fill(culture, dictionary, includeDynamicContributors);
            }
            return dictionary.Values.ToList();
        }

        public async Task<IEnumerable<string>> GetSupportedCulturesAsync()
        {
            var cultures = new HashSet<string>();
            foreach (var contributor in _resource.Contributors)
            {
                cultures.UnionWith(await contributor.GetSupportedCulturesAsync());
            }
            return cultures;
        }
    }

    /// <summary>Returns the key for resources that were never registered.</summary>
    internal class KeyStringLocalizer : IStringLocalizer
    {
        public LocalizedString this[string name] => new(name, name, true);
        public LocalizedString this[string name, params object[] arguments] => new(name, string.Format(name, arguments), true);
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
    }
}
