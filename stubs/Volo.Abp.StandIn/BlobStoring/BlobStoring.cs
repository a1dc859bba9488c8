/*
 * Stand-in for Volo.Abp.BlobStoring and Volo.Abp.BlobStoring.Database: named containers whose
 * configuration picks the provider (the project points every container at its composite provider),
 * and the database blob entities (AbpBlobContainers, AbpBlobs).
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.BlobStoring
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BlobContainerNameAttribute : Attribute
    {
        public string Name { get; }
        public BlobContainerNameAttribute(string name) { Name = name; }

        public static string GetContainerName<T>() => GetContainerName(typeof(T));

        public static string GetContainerName(Type type)
            => type.GetCustomAttribute<BlobContainerNameAttribute>(true)?.Name ?? type.FullName!;
    }

    public class BlobContainerConfiguration
    {
        public Type? ProviderType { get; set; }
        public bool IsMultiTenant { get; set; } = true;
        public Dictionary<string, object?> Properties { get; } = new();
    }

    public class BlobContainerConfigurations
    {
        private readonly BlobContainerConfiguration _default = new();
        private readonly Dictionary<string, BlobContainerConfiguration> _containers = new();
        private readonly List<Action<string, BlobContainerConfiguration>> _all = [];

        public BlobContainerConfigurations ConfigureDefault(Action<BlobContainerConfiguration> configureAction)
        {
            configureAction(_default);
            return this;
        }

        public BlobContainerConfigurations Configure<TContainer>(Action<BlobContainerConfiguration> configureAction)
            => Configure(BlobContainerNameAttribute.GetContainerName<TContainer>(), configureAction);

        /// <summary>
        /// A new container copies ProviderType and IsMultiTenant from the default once, at this
        /// call, and does not copy Properties, so a later ConfigureDefault does not reach it. ABP
        /// instead links each container to the default as a fallback that is read at lookup time.
        /// </summary>
        public BlobContainerConfigurations Configure(string name, Action<BlobContainerConfiguration> configureAction)
        {
            if (!_containers.TryGetValue(name, out var configuration))
            {
                configuration = _containers[name] = new BlobContainerConfiguration { ProviderType = _default.ProviderType, IsMultiTenant = _default.IsMultiTenant };
            }
            configureAction(configuration);
            return this;
        }

        /// <summary>
        /// Actions are stored and run on every GetConfiguration call, for any name including
        /// unconfigured ones, and again on each call. ABP's ConfigureAll runs the action once,
        /// right away, on the containers configured so far.
        /// </summary>
        public BlobContainerConfigurations ConfigureAll(Action<string, BlobContainerConfiguration> configureAction)
        {
            _all.Add(configureAction);
            return this;
        }

        public BlobContainerConfiguration GetConfiguration(string name)
        {
            var configuration = _containers.GetOrDefault(name)
                                ?? new BlobContainerConfiguration { ProviderType = _default.ProviderType, IsMultiTenant = _default.IsMultiTenant };
            foreach (var action in _all)
            {
                action(name, configuration);
            }
            return configuration;
        }
    }

    public class AbpBlobStoringOptions
    {
        public BlobContainerConfigurations Containers { get; } = new();
    }

    public abstract class BlobProviderArgs
    {
        public string ContainerName { get; }
        public BlobContainerConfiguration Configuration { get; }
        public string BlobName { get; }
        public CancellationToken CancellationToken { get; }

        protected BlobProviderArgs(string containerName, BlobContainerConfiguration configuration, string blobName, CancellationToken cancellationToken = default)
        {
            ContainerName = containerName;
            Configuration = configuration;
            BlobName = blobName;
            CancellationToken = cancellationToken;
        }
    }

    public class BlobProviderSaveArgs : BlobProviderArgs
    {
        public Stream BlobStream { get; }
        public bool OverrideExisting { get; }

        public BlobProviderSaveArgs(string containerName, BlobContainerConfiguration configuration, string blobName, Stream blobStream,
            bool overrideExisting = false, CancellationToken cancellationToken = default)
            : base(containerName, configuration, blobName, cancellationToken)
        {
            BlobStream = blobStream;
            OverrideExisting = overrideExisting;
        }
    }

    public class BlobProviderGetArgs : BlobProviderArgs
    {
        public BlobProviderGetArgs(string containerName, BlobContainerConfiguration configuration, string blobName, CancellationToken cancellationToken = default)
            : base(containerName, configuration, blobName, cancellationToken) { }
    }

    public class BlobProviderExistsArgs : BlobProviderArgs
    {
        public BlobProviderExistsArgs(string containerName, BlobContainerConfiguration configuration, string blobName, CancellationToken cancellationToken = default)
            : base(containerName, configuration, blobName, cancellationToken) { }
    }

    public class BlobProviderDeleteArgs : BlobProviderArgs
    {
        public BlobProviderDeleteArgs(string containerName, BlobContainerConfiguration configuration, string blobName, CancellationToken cancellationToken = default)
            : base(containerName, configuration, blobName, cancellationToken) { }
    }

    public interface IBlobProvider
    {
        Task SaveAsync(BlobProviderSaveArgs args);
        Task<bool> DeleteAsync(BlobProviderDeleteArgs args);
        Task<bool> ExistsAsync(BlobProviderExistsArgs args);
        Task<Stream?> GetOrNullAsync(BlobProviderGetArgs args);
    }

    public abstract class BlobProviderBase : IBlobProvider
    {
        public abstract Task SaveAsync(BlobProviderSaveArgs args);
        public abstract Task<bool> DeleteAsync(BlobProviderDeleteArgs args);
        public abstract Task<bool> ExistsAsync(BlobProviderExistsArgs args);
        public abstract Task<Stream?> GetOrNullAsync(BlobProviderGetArgs args);
    }

    public class BlobAlreadyExistsException : AbpException
    {
        public BlobAlreadyExistsException(string message) : base(message) { }
    }

    public interface IBlobContainer
    {
        Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default);
        Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default);
        Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default);
        Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default);
        Task<Stream?> GetOrNullAsync(string name, CancellationToken cancellationToken = default);
    }

    public interface IBlobContainer<TContainer> : IBlobContainer where TContainer : class { }

    public class BlobContainer : IBlobContainer
    {
        private readonly string _name;
        private readonly BlobContainerConfiguration _configuration;
        private readonly IBlobProvider _provider;

        public BlobContainer(string name, BlobContainerConfiguration configuration, IBlobProvider provider)
        {
            _name = name;
            _configuration = configuration;
            _provider = provider;
        }

        /// <summary>
        /// The blob name goes to the provider unchanged, and IsMultiTenant is only passed along.
        /// ABP's container also normalizes names and runs with no current tenant for containers
        /// that are not multi-tenant.
        /// </summary>
        public Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default)
            => _provider.SaveAsync(new BlobProviderSaveArgs(_name, _configuration, name, stream, overrideExisting, cancellationToken));

        public Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default)
            => _provider.DeleteAsync(new BlobProviderDeleteArgs(_name, _configuration, name, cancellationToken));

        public Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default)
            => _provider.ExistsAsync(new BlobProviderExistsArgs(_name, _configuration, name, cancellationToken));

        public async Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default)
            => await GetOrNullAsync(name, cancellationToken)
               ?? throw new AbpException($"Could not found the requested BLOB '{name}' in the container '{_name}'!");

        public Task<Stream?> GetOrNullAsync(string name, CancellationToken cancellationToken = default)
            => _provider.GetOrNullAsync(new BlobProviderGetArgs(_name, _configuration, name, cancellationToken));
    }

    public class BlobContainer<TContainer> : IBlobContainer<TContainer> where TContainer : class
    {
        private readonly IBlobContainer _container;

        public BlobContainer(IBlobContainerFactory factory)
        {
            _container = factory.Create<TContainer>();
        }

        public Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default)
            => _container.SaveAsync(name, stream, overrideExisting, cancellationToken);
        public Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default) => _container.DeleteAsync(name, cancellationToken);
        public Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default) => _container.ExistsAsync(name, cancellationToken);
        public Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default) => _container.GetAsync(name, cancellationToken);
        public Task<Stream?> GetOrNullAsync(string name, CancellationToken cancellationToken = default) => _container.GetOrNullAsync(name, cancellationToken);
    }

    public interface IBlobContainerFactory
    {
        IBlobContainer Create(string name);
    }

    public static class BlobContainerFactoryExtensions
    {
        public static IBlobContainer Create<TContainer>(this IBlobContainerFactory factory)
            => factory.Create(BlobContainerNameAttribute.GetContainerName<TContainer>());
    }

    public class BlobContainerFactory : IBlobContainerFactory, ITransientDependency
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly AbpBlobStoringOptions _options;

        public BlobContainerFactory(IServiceProvider serviceProvider, IOptions<AbpBlobStoringOptions> options)
        {
            _serviceProvider = serviceProvider;
            _options = options.Value;
        }

        public IBlobContainer Create(string name)
        {
            var configuration = _options.Containers.GetConfiguration(name);
            // As ABP's provider selector: the registered IBlobProvider of the configured type.
            var providers = _serviceProvider.GetServices<IBlobProvider>().ToList();
            // With no ProviderType configured, this takes the last registered provider, whereas
            // ABP's selector throws in that case.
            var provider = (configuration.ProviderType == null
                               ? providers.LastOrDefault()
                               : providers.LastOrDefault(p => configuration.ProviderType.IsInstanceOfType(p)))
                           ?? throw new AbpException("No blob provider is registered for the container " + name);
            return new BlobContainer(name, configuration, provider);
        }
    }

    public static class BlobContainerExtensions
    {
        public static async Task SaveAsync(this IBlobContainer container, string name, byte[] bytes, bool overrideExisting = false, CancellationToken cancellationToken = default)
        {
            using var stream = new MemoryStream(bytes);
            await container.SaveAsync(name, stream, overrideExisting, cancellationToken);
        }

        public static async Task<byte[]> GetAllBytesAsync(this IBlobContainer container, string name, CancellationToken cancellationToken = default)
        {
            await using var stream = await container.GetAsync(name, cancellationToken);
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory, cancellationToken);
            return memory.ToArray();
        }

        public static async Task<byte[]?> GetAllBytesOrNullAsync(this IBlobContainer container, string name, CancellationToken cancellationToken = default)
        {
            await using var stream = await container.GetOrNullAsync(name, cancellationToken);
            if (stream == null)
            {
                return null;
            }
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory, cancellationToken);
            return memory.ToArray();
        }
    }
}

namespace Volo.Abp.BlobStoring.Database
{
    public class DatabaseBlobContainer : AggregateRoot<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; protected set; }
        public string Name { get; protected set; } = null!;

        protected DatabaseBlobContainer() { }

        /// <summary>
        /// There is no check on the name here, while ABP's entity rejects an empty name or one over
        /// its maximum length.
        /// </summary>
        public DatabaseBlobContainer(Guid id, string name, Guid? tenantId = null) : base(id)
        {
            Name = name;
            TenantId = tenantId;
        }
    }

    public class DatabaseBlob : AggregateRoot<Guid>, IMultiTenant
    {
        public Guid ContainerId { get; protected set; }
        public Guid? TenantId { get; protected set; }
        public string Name { get; protected set; } = null!;
        public byte[] Content { get; protected set; } = [];

        protected DatabaseBlob() { }

        public DatabaseBlob(Guid id, Guid containerId, string name, byte[] content, Guid? tenantId = null) : base(id)
        {
            ContainerId = containerId;
            Name = name;
            Content = content;
            TenantId = tenantId;
        }

        public virtual void SetContent(byte[] content) => Content = content;
    }
}
