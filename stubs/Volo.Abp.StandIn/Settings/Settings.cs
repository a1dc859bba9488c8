/*
 * Stand-in for Volo.Abp.Settings and Volo.Abp.SettingManagement: setting definitions, values stored in
 * AbpSettings per provider (U = user, T = tenant, G = global), resolved user -> tenant -> global ->
 * configuration ("Settings:<name>") -> default.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Localization;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;
using Volo.Abp.Uow;

namespace Volo.Abp.Settings
{
    public class SettingDefinition
    {
        public string Name { get; }
        public string? DefaultValue { get; set; }
        public ILocalizableString? DisplayName { get; set; }
        public ILocalizableString? Description { get; set; }
        public bool IsVisibleToClients { get; set; }
        public bool IsInherited { get; set; }
        public bool IsEncrypted { get; set; }
        public List<string> Providers { get; } = [];
        public Dictionary<string, object> Properties { get; } = new();

        public SettingDefinition(string name, string? defaultValue = null, ILocalizableString? displayName = null,
            ILocalizableString? description = null, bool isVisibleToClients = false, bool isInherited = true, bool isEncrypted = false)
        {
            Name = name;
            DefaultValue = defaultValue;
            DisplayName = displayName;
            Description = description;
            IsVisibleToClients = isVisibleToClients;
            IsInherited = isInherited;
            IsEncrypted = isEncrypted;
        }

        public SettingDefinition WithProperty(string key, object value)
        {
            Properties[key] = value;
            return this;
        }

        public SettingDefinition WithProviders(params string[] providers)
        {
            Providers.AddRange(providers);
            return this;
        }
    }

    public interface ISettingDefinitionContext
    {
        SettingDefinition? GetOrNull(string name);
        IReadOnlyList<SettingDefinition> GetAll();
        void Add(params SettingDefinition[] definitions);
    }

    public interface ISettingDefinitionProvider
    {
        void Define(ISettingDefinitionContext context);
    }

    public abstract class SettingDefinitionProvider : ISettingDefinitionProvider, ITransientDependency
    {
        public abstract void Define(ISettingDefinitionContext context);
    }

    public interface ISettingDefinitionManager
    {
        SettingDefinition? GetOrNull(string name);
        IReadOnlyList<SettingDefinition> GetAll();
    }

    public class SettingDefinitionManager : ISettingDefinitionManager, ISettingDefinitionContext, ISingletonDependency
    {
        private readonly IServiceProvider _serviceProvider;
        private Dictionary<string, SettingDefinition>? _definitions;

        public SettingDefinitionManager(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        private Dictionary<string, SettingDefinition> Definitions
        {
            get
            {
                if (_definitions == null)
                {
                    _definitions = new Dictionary<string, SettingDefinition>();
                    foreach (var provider in _serviceProvider.GetServices<ISettingDefinitionProvider>())
                    {
                        provider.Define(this);
                    }
                }
                return _definitions;
            }
        }

        public SettingDefinition? GetOrNull(string name) => Definitions.GetOrDefault(name);
        public IReadOnlyList<SettingDefinition> GetAll() => Definitions.Values.ToList();

        public void Add(params SettingDefinition[] definitions)
        {
            foreach (var definition in definitions)
            {
                _definitions![definition.Name] = definition;
            }
        }
    }

    public class SettingValue
    {
        public string Name { get; set; } = null!;
        public string? Value { get; set; }
        public SettingValue() { }
        public SettingValue(string name, string? value) { Name = name; Value = value; }
    }

    public interface ISettingProvider
    {
        Task<string?> GetOrNullAsync(string name);
        Task<List<SettingValue>> GetAllAsync(string[] names);
        Task<List<SettingValue>> GetAllAsync();
    }

    public class SettingProvider : ISettingProvider, ITransientDependency
    {
        private readonly Volo.Abp.SettingManagement.ISettingManager _settingManager;

        public SettingProvider(Volo.Abp.SettingManagement.ISettingManager settingManager)
        {
            _settingManager = settingManager;
        }

        /// <summary>
        /// Nothing checks that the name is defined, so an undefined name gives the configuration
        /// value or null here. ABP's SettingProvider throws for a setting that is not defined.
        /// </summary>
        public Task<string?> GetOrNullAsync(string name) => _settingManager.GetOrNullAsync(name);

        public async Task<List<SettingValue>> GetAllAsync(string[] names)
        {
            var result = new List<SettingValue>();
            foreach (var name in names)
            {
                result.Add(new SettingValue(name, await GetOrNullAsync(name)));
            }
            return result;
        }

        public Task<List<SettingValue>> GetAllAsync()
            => _settingManager.GetAllAsync();
    }

    public static class SettingProviderExtensions
    {
        public static async Task<bool> IsTrueAsync(this ISettingProvider provider, string name)
            => string.Equals(await provider.GetOrNullAsync(name), "true", StringComparison.OrdinalIgnoreCase);

        public static async Task<T> GetAsync<T>(this ISettingProvider provider, string name, T defaultValue = default!)
            where T : struct
        {
            var value = await provider.GetOrNullAsync(name);
            if (value.IsNullOrWhiteSpace())
            {
                return defaultValue;
            }
            var target = typeof(T);
            if (target.IsEnum)
            {
                return (T)Enum.Parse(target, value!, true);
            }
            // Convert.ChangeType cannot turn a string into a Guid, so GetAsync<Guid> throws here,
            // while ABP's conversion handles Guid through its type converter.
            return (T)Convert.ChangeType(value!, target, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace Volo.Abp.SettingManagement
{
    using Volo.Abp.Settings;

    public class Setting : Entity<Guid>, IAggregateRoot<Guid>
    {
        public string Name { get; protected set; } = null!;
        public string Value { get; internal set; } = null!;
        public string? ProviderName { get; protected set; }
        public string? ProviderKey { get; protected set; }

        protected Setting() { }

        public Setting(Guid id, string name, string value, string? providerName = null, string? providerKey = null) : base(id)
        {
            Name = name;
            Value = value;
            ProviderName = providerName;
            ProviderKey = providerKey;
        }
    }

    public static class SettingProviderNames
    {
        public const string User = "U";
        public const string Tenant = "T";
        public const string Global = "G";
        public const string Configuration = "C";
        public const string Default = "D";
    }

    public interface ISettingManager
    {
        Task<string?> GetOrNullAsync(string name, string providerName, string? providerKey, bool fallback = true);
        Task<string?> GetOrNullAsync(string name);
        Task SetAsync(string name, string? value, string providerName, string? providerKey, bool forceToSet = false);
        Task<List<SettingValue>> GetAllAsync();
    }

    public class SettingManager : ISettingManager, ITransientDependency
    {
        private readonly IRepository<Setting, Guid> _repository;
        private readonly ISettingDefinitionManager _definitions;
        private readonly IConfiguration _configuration;
        private readonly ICurrentTenant _currentTenant;
        private readonly ICurrentUser _currentUser;
        private readonly Volo.Abp.Uow.IUnitOfWorkManager _unitOfWorkManager;

        public SettingManager(IRepository<Setting, Guid> repository, ISettingDefinitionManager definitions, IConfiguration configuration,
            ICurrentTenant currentTenant, ICurrentUser currentUser, Volo.Abp.Uow.IUnitOfWorkManager unitOfWorkManager)
        {
            _repository = repository;
            _definitions = definitions;
            _configuration = configuration;
            _currentTenant = currentTenant;
            _currentUser = currentUser;
            _unitOfWorkManager = unitOfWorkManager;
        }

        public Task<string?> GetOrNullAsync(string name)
            => _currentUser.Id.HasValue
                ? GetOrNullAsync(name, SettingProviderNames.User, _currentUser.Id.ToString(), true)
                : GetOrNullAsync(name, SettingProviderNames.Tenant, _currentTenant.Id?.ToString(), true);

        /// <summary>
        /// The definition's IsEncrypted and Providers play no part in this lookup, and every read
        /// queries the repository. ABP's SettingProvider decrypts encrypted values, limits
        /// resolution to the definition's listed providers, and its store serves values through a
        /// distributed cache.
        /// </summary>
        public async Task<string?> GetOrNullAsync(string name, string providerName, string? providerKey, bool fallback = true)
        {
            var chain = new List<(string Provider, string? Key)>();
            switch (providerName)
            {
                case SettingProviderNames.User:
                    chain.Add((SettingProviderNames.User, providerKey));
                    if (fallback)
                    {
                        chain.Add((SettingProviderNames.Tenant, _currentTenant.Id?.ToString()));
                        chain.Add((SettingProviderNames.Global, null));
                    }
                    break;
                case SettingProviderNames.Tenant:
                    chain.Add((SettingProviderNames.Tenant, providerKey));
                    if (fallback)
                    {
                        chain.Add((SettingProviderNames.Global, null));
                    }
                    break;
                default:
                    chain.Add((providerName, providerKey));
                    break;
            }

            using var uow = _unitOfWorkManager.Begin();
            foreach (var (provider, key) in chain)
            {
                if (provider == SettingProviderNames.Tenant && key == null)
                {
                    continue;
                }
                var stored = await FindAsync(name, provider, key);
                if (stored != null)
                {
                    return stored.Value;
                }
            }
            if (!fallback && providerName != SettingProviderNames.Configuration && providerName != SettingProviderNames.Default)
            {
                return null;
            }
            return _configuration["Settings:" + name] ?? _definitions.GetOrNull(name)?.DefaultValue;
        }

        /// <summary>Global values are the host's: read and written in the host's database whatever the current tenant.</summary>
        private IDisposable? HostForGlobal(string provider) => provider == SettingProviderNames.Global ? _currentTenant.Change(null) : null;

        private async Task<Setting?> FindAsync(string name, string provider, string? key)
        {
            using var host = HostForGlobal(provider);
            var query = await _repository.GetQueryableAsync();
            return await _repository.AsyncExecuter.FirstOrDefaultAsync(
                query.Where(s => s.Name == name && s.ProviderName == provider && s.ProviderKey == key));
        }

        /// <summary>
        /// forceToSet is ignored, and a value is stored as given. ABP's SettingManager clears a
        /// value that equals the inherited fallback unless forceToSet is true, and it encrypts
        /// values of settings marked IsEncrypted.
        /// </summary>
        public async Task SetAsync(string name, string? value, string providerName, string? providerKey, bool forceToSet = false)
        {
            using var uow = _unitOfWorkManager.Begin();
            using var host = HostForGlobal(providerName);
            var stored = await FindAsync(name, providerName, providerKey);
            if (value == null)
            {
                if (stored != null)
                {
                    await _repository.DeleteAsync(stored);
                }
            }
            else if (stored == null)
            {
                await _repository.InsertAsync(new Setting(Guid.NewGuid(), name, value, providerName, providerKey));
            }
            else
            {
                stored.Value = value;
                await _repository.UpdateAsync(stored);
            }
            await uow.SaveChangesAsync();
            await uow.CompleteAsync();
        }

        public async Task<List<SettingValue>> GetAllAsync()
        {
            var result = new List<SettingValue>();
            foreach (var definition in _definitions.GetAll())
            {
                result.Add(new SettingValue(definition.Name, await GetOrNullAsync(definition.Name)));
            }
            return result;
        }
    }

    public static class SettingManagerExtensions
    {
        public static Task<string?> GetOrNullGlobalAsync(this ISettingManager m, string name, bool fallback = true)
            => m.GetOrNullAsync(name, SettingProviderNames.Global, null, fallback);
        public static Task<string?> GetOrNullForTenantAsync(this ISettingManager m, string name, Guid tenantId, bool fallback = true)
            => m.GetOrNullAsync(name, SettingProviderNames.Tenant, tenantId.ToString(), fallback);
        public static Task<string?> GetOrNullForCurrentTenantAsync(this ISettingManager m, string name, bool fallback = true)
            => m.GetOrNullAsync(name, SettingProviderNames.Tenant, CurrentTenantKey(m), fallback);
        public static Task<string?> GetOrNullForUserAsync(this ISettingManager m, string name, Guid userId, bool fallback = true)
            => m.GetOrNullAsync(name, SettingProviderNames.User, userId.ToString(), fallback);
        public static Task SetGlobalAsync(this ISettingManager m, string name, string? value)
            => m.SetAsync(name, value, SettingProviderNames.Global, null);
        public static Task SetForTenantAsync(this ISettingManager m, Guid tenantId, string name, string? value, bool forceToSet = false)
            => m.SetAsync(name, value, SettingProviderNames.Tenant, tenantId.ToString(), forceToSet);
        public static Task SetForCurrentTenantAsync(this ISettingManager m, string name, string? value, bool forceToSet = false)
            => m.SetAsync(name, value, SettingProviderNames.Tenant, CurrentTenantKey(m), forceToSet);
        public static Task SetForUserAsync(this ISettingManager m, Guid userId, string name, string? value, bool forceToSet = false)
            => m.SetAsync(name, value, SettingProviderNames.User, userId.ToString(), forceToSet);
        public static Task SetForTenantOrGlobalAsync(this ISettingManager m, Guid? tenantId, string name, string? value, bool forceToSet = false)
            => tenantId.HasValue ? m.SetForTenantAsync(tenantId.Value, name, value, forceToSet) : m.SetGlobalAsync(name, value);

        private static string? CurrentTenantKey(ISettingManager m) => AmbientTenant.Id?.ToString();

        private static readonly CurrentTenant AmbientTenant = new();
    }
}
