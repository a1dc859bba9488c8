/*
 * Stand-in for Volo.Abp.Data: extra properties, data filters (IMultiTenant, ISoftDelete), connection
 * strings and their resolver, the concurrency exception and the concurrency-stamp helper.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Data
{
    public interface IHasExtraProperties
    {
        ExtraPropertyDictionary ExtraProperties { get; }
    }

    [Serializable]
    public class ExtraPropertyDictionary : Dictionary<string, object?>
    {
        public ExtraPropertyDictionary() { }
        public ExtraPropertyDictionary(IDictionary<string, object?> dictionary) : base(dictionary) { }
    }

    public static class HasExtraPropertiesExtensions
    {
        public static bool HasProperty(this IHasExtraProperties source, string name) => source.ExtraProperties.ContainsKey(name);

        public static object? GetProperty(this IHasExtraProperties source, string name, object? defaultValue = null)
            => source.ExtraProperties.GetOrDefault(name) ?? defaultValue;

        public static TProperty? GetProperty<TProperty>(this IHasExtraProperties source, string name, TProperty? defaultValue = default)
        {
            var value = source.GetProperty(name);
            if (value == null)
            {
                return defaultValue;
            }
            if (value is TProperty typed)
            {
                return typed;
            }
            if (value is JsonElement element)
            {
                return element.Deserialize<TProperty>();
            }
            var target = Nullable.GetUnderlyingType(typeof(TProperty)) ?? typeof(TProperty);
            if (target == typeof(Guid))
            {
                return (TProperty)(object)Guid.Parse(value.ToString()!);
            }
            if (target.IsEnum)
            {
                return (TProperty)Enum.Parse(target, value.ToString()!);
            }
            return (TProperty)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        public static TSource SetProperty<TSource>(this TSource source, string name, object? value)
            where TSource : IHasExtraProperties
        {
            source.ExtraProperties[name] = value;
            return source;
        }

        public static TSource RemoveProperty<TSource>(this TSource source, string name)
            where TSource : IHasExtraProperties
        {
            source.ExtraProperties.Remove(name);
            return source;
        }
    }

    public interface IDataFilter
    {
        IDisposable Enable<TFilter>() where TFilter : class;
        IDisposable Disable<TFilter>() where TFilter : class;
        bool IsEnabled<TFilter>() where TFilter : class;
    }

    public interface IDataFilter<TFilter> where TFilter : class
    {
        IDisposable Enable();
        IDisposable Disable();
        bool IsEnabled { get; }
    }

    /// <summary>Ambient (async-local) on/off state per filter type; every filter is on by default.</summary>
    public class DataFilter : IDataFilter, ISingletonDependency
    {
        private readonly ConcurrentDictionary<Type, object> _filters = new();

        public IDisposable Enable<TFilter>() where TFilter : class => GetFilter<TFilter>().Enable();
        public IDisposable Disable<TFilter>() where TFilter : class => GetFilter<TFilter>().Disable();
        public bool IsEnabled<TFilter>() where TFilter : class => GetFilter<TFilter>().IsEnabled;

        private IDataFilter<TFilter> GetFilter<TFilter>() where TFilter : class
            => (IDataFilter<TFilter>)_filters.GetOrAdd(typeof(TFilter), _ => new DataFilter<TFilter>());
    }

    public class DataFilter<TFilter> : IDataFilter<TFilter> where TFilter : class
    {
        private static readonly AsyncLocal<bool?> State = new();

        /// <summary>
        /// No default comes from AbpDataFilterOptions here, whereas ABP reads its DefaultStates
        /// before falling back to enabled.
        /// </summary>
        public bool IsEnabled => State.Value ?? true;

        public IDisposable Enable() => Set(true);
        public IDisposable Disable() => Set(false);

        private static IDisposable Set(bool value)
        {
            var previous = State.Value;
            State.Value = value;
            return new DisposeAction(() => State.Value = previous);
        }
    }

    [Serializable]
    public class ConnectionStrings : Dictionary<string, string?>
    {
        public const string DefaultConnectionStringName = "Default";

        public string? Default
        {
            get => this.GetOrDefault(DefaultConnectionStringName);
            set => this[DefaultConnectionStringName] = value;
        }
    }

    public interface IConnectionStringResolver
    {
        Task<string> ResolveAsync(string? connectionStringName = null);
    }

    /// <summary>The current tenant's own connection string when it has one, else the configured one.</summary>
    public class DefaultConnectionStringResolver : IConnectionStringResolver, ITransientDependency
    {
        private readonly IServiceProvider _serviceProvider;

        public DefaultConnectionStringResolver(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task<string> ResolveAsync(string? connectionStringName = null)
        {
            connectionStringName ??= ConnectionStrings.DefaultConnectionStringName;
            var currentTenant = _serviceProvider.GetRequiredService<ICurrentTenant>();
            if (currentTenant.Id.HasValue)
            {
                var tenant = await _serviceProvider.GetRequiredService<ITenantStore>().FindAsync(currentTenant.Id.Value);
                var own = tenant?.ConnectionStrings?.GetOrDefault(connectionStringName)
                          ?? tenant?.ConnectionStrings?.Default;
                if (!own.IsNullOrWhiteSpace())
                {
                    return own!;
                }
            }
            var configuration = _serviceProvider.GetRequiredService<IConfiguration>();
            return configuration.GetConnectionString(connectionStringName)
                   ?? configuration.GetConnectionString(ConnectionStrings.DefaultConnectionStringName)!;
        }
    }

    public class AbpDbConcurrencyException : AbpException
    {
        public AbpDbConcurrencyException() { }
        public AbpDbConcurrencyException(string message, Exception? innerException = null) : base(message, innerException) { }
    }

    public static class ConcurrencyStampExtensions
    {
        public static void SetConcurrencyStampIfNotNull(this IHasConcurrencyStamp entity, string? concurrencyStamp)
        {
            if (!concurrencyStamp.IsNullOrEmpty())
            {
                entity.ConcurrencyStamp = concurrencyStamp!;
            }
        }
    }
}
