/*
 * Stand-in for Volo.Abp.Ddd.Application, Volo.Abp.ObjectMapping and Volo.Abp.Mapperly: the
 * application service base with its lazy properties, the DTO base classes, and an object mapper that
 * finds the registered Mapperly mapper (element mappers for lists).
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.Authorization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.Localization;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Settings;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Application.Services
{
    /// <summary>
    /// Imitates ABP's application layer with fewer members. The object mapper resolves an
    /// IAbpMapperlyMapper for each type pair from the container. When two list or array types have
    /// no mapper of their own, it maps them element by element through reflection and returns a
    /// List or an array.
    /// </summary>
    public interface IApplicationService : IRemoteService { }

    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;

        protected Type? LocalizationResource { get; set; }
        protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>();
        protected IUnitOfWork? CurrentUnitOfWork => UnitOfWorkManager.Current;
        /// <summary>
        /// This is always the general IObjectMapper. ABP's base also has ObjectMapperContext, which
        /// selects a context-specific IObjectMapper&lt;TContext&gt;; that property does not exist
        /// here.
        /// </summary>
        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();
        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected Volo.Abp.Data.IDataFilter DataFilter => LazyServiceProvider.LazyGetRequiredService<Volo.Abp.Data.IDataFilter>();
        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
        protected ISettingProvider SettingProvider => LazyServiceProvider.LazyGetRequiredService<ISettingProvider>();
        protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();
        protected IAbpAuthorizationService AuthorizationService => LazyServiceProvider.LazyGetRequiredService<IAbpAuthorizationService>();
        protected ILoggerFactory LoggerFactory => LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>();
        protected ILogger Logger => LazyServiceProvider.LazyGetService<ILogger>(_ => LoggerFactory.CreateLogger(GetType().FullName!)) ?? NullLogger.Instance;

        private IStringLocalizer? _localizer;
        protected IStringLocalizer L => _localizer ??= CreateLocalizer();

        protected virtual IStringLocalizer CreateLocalizer()
        {
            var factory = LazyServiceProvider.LazyGetRequiredService<IStringLocalizerFactory>();
            var resourceType = LocalizationResource
                               ?? LazyServiceProvider.LazyGetRequiredService<Microsoft.Extensions.Options.IOptions<AbpLocalizationOptions>>().Value.DefaultResourceType
                               ?? throw new AbpException("No localization resource for " + GetType().FullName);
            return factory.Create(resourceType);
        }

        protected virtual async Task CheckPolicyAsync(string? policyName)
        {
            if (!string.IsNullOrEmpty(policyName))
            {
                await AuthorizationService.CheckAsync(policyName);
            }
        }
    }
}

namespace Volo.Abp.Application.Dtos
{
    public interface IEntityDto { }
    public interface IEntityDto<TKey> : IEntityDto { TKey Id { get; set; } }

    [Serializable]
    public abstract class EntityDto : IEntityDto { }

    [Serializable]
    public abstract class EntityDto<TKey> : EntityDto, IEntityDto<TKey>
    {
        public TKey Id { get; set; } = default!;
    }

    [Serializable]
    public abstract class CreationAuditedEntityDto<TKey> : EntityDto<TKey>
    {
        public DateTime CreationTime { get; set; }
        public Guid? CreatorId { get; set; }
    }

    [Serializable]
    public abstract class AuditedEntityDto<TKey> : CreationAuditedEntityDto<TKey>
    {
        public DateTime? LastModificationTime { get; set; }
        public Guid? LastModifierId { get; set; }
    }

    [Serializable]
    public abstract class FullAuditedEntityDto<TKey> : AuditedEntityDto<TKey>
    {
        public bool IsDeleted { get; set; }
        public Guid? DeleterId { get; set; }
        public DateTime? DeletionTime { get; set; }
    }

    public interface IListResult<T> { IReadOnlyList<T> Items { get; set; } }
    public interface IHasTotalCount { long TotalCount { get; set; } }

    [Serializable]
    public class ListResultDto<T> : IListResult<T>
    {
        private IReadOnlyList<T>? _items;

        public IReadOnlyList<T> Items
        {
            get => _items ??= new List<T>();
            set => _items = value;
        }

        public ListResultDto() { }
        public ListResultDto(IReadOnlyList<T> items) { Items = items; }
    }

    [Serializable]
    public class PagedResultDto<T> : ListResultDto<T>, IHasTotalCount
    {
        public long TotalCount { get; set; }

        public PagedResultDto() { }
        public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items) { TotalCount = totalCount; }
    }

    public interface ILimitedResultRequest { int MaxResultCount { get; set; } }
    public interface IPagedResultRequest : ILimitedResultRequest { int SkipCount { get; set; } }
    public interface ISortedResultRequest { string? Sorting { get; set; } }

    [Serializable]
    public class LimitedResultRequestDto : ILimitedResultRequest, IValidatableObject
    {
        public static int DefaultMaxResultCount { get; set; } = 10;
        public static int MaxMaxResultCount { get; set; } = 1000;

        [Range(1, int.MaxValue)]
        public virtual int MaxResultCount { get; set; } = DefaultMaxResultCount;

        public virtual IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            if (MaxResultCount > MaxMaxResultCount)
            {
                // The message is fixed English text here, whereas ABP builds it from its
                // localization resource.
                yield return new ValidationResult(
                    $"{nameof(MaxResultCount)} can not be more than {MaxMaxResultCount}! It is set to {MaxResultCount}!",
                    [nameof(MaxResultCount)]);
            }
        }
    }

    [Serializable]
    public class PagedResultRequestDto : LimitedResultRequestDto, IPagedResultRequest
    {
        [Range(0, int.MaxValue)]
        public virtual int SkipCount { get; set; }
    }

    [Serializable]
    public class PagedAndSortedResultRequestDto : PagedResultRequestDto, ISortedResultRequest
    {
        public virtual string? Sorting { get; set; }
    }
}

namespace Volo.Abp.ObjectMapping
{
    /// <summary>
    /// Only the two Map overloads are declared; ABP's interface also exposes an
    /// AutoObjectMappingProvider property.
    /// </summary>
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }
}

namespace Volo.Abp.Mapperly
{
    public interface IAbpMapperlyMapper<in TSource, TDestination>
    {
        TDestination Map(TSource source);
        void Map(TSource source, TDestination destination);
        void BeforeMap(TSource source);
        void AfterMap(TSource source, TDestination destination);
    }

    public abstract class MapperBase<TSource, TDestination> : IAbpMapperlyMapper<TSource, TDestination>, ITransientDependency
    {
        public abstract TDestination Map(TSource source);
        public abstract void Map(TSource source, TDestination destination);
        public virtual void BeforeMap(TSource source) { }
        public virtual void AfterMap(TSource source, TDestination destination) { }
    }

    /// <summary>Maps through the registered IAbpMapperlyMapper; lists and arrays element by element.</summary>
    public class MapperlyObjectMapper : IObjectMapper, ITransientDependency
    {
        private readonly IServiceProvider _serviceProvider;

        public MapperlyObjectMapper(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public TDestination Map<TSource, TDestination>(TSource source)
        {
            if (source == null)
            {
                return default!;
            }
            var mapper = _serviceProvider.GetService<IAbpMapperlyMapper<TSource, TDestination>>();
            if (mapper != null)
            {
                mapper.BeforeMap(source);
                var destination = mapper.Map(source);
                mapper.AfterMap(source, destination);
                return destination;
            }
            var sourceElement = GetElementType(typeof(TSource));
            var destinationElement = GetElementType(typeof(TDestination));
            if (sourceElement != null && destinationElement != null)
            {
                return (TDestination)MapCollection((IEnumerable)source, sourceElement, destinationElement, typeof(TDestination));
            }
            throw new AbpException($"No mapper is registered for {typeof(TSource).FullName} -> {typeof(TDestination).FullName}");
        }

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination)
        {
            var mapper = _serviceProvider.GetService<IAbpMapperlyMapper<TSource, TDestination>>()
                         ?? throw new AbpException($"No mapper is registered for {typeof(TSource).FullName} -> {typeof(TDestination).FullName}");
            mapper.BeforeMap(source);
            mapper.Map(source, destination);
            mapper.AfterMap(source, destination);
            return destination;
        }

        private object MapCollection(IEnumerable source, Type sourceElement, Type destinationElement, Type destinationType)
        {
            var method = typeof(MapperlyObjectMapper).GetMethods()
                .First(m => m.Name == nameof(Map) && m.GetParameters().Length == 1)
                .MakeGenericMethod(sourceElement, destinationElement);
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(destinationElement))!;
            foreach (var item in source)
            {
                list.Add(method.Invoke(this, [item]));
            }
            if (destinationType.IsArray)
            {
                var array = Array.CreateInstance(destinationElement, list.Count);
                list.CopyTo(array, 0);
                return array;
            }
            return list;
        }

        private static Type? GetElementType(Type type)
        {
            if (type.IsArray)
            {
                return type.GetElementType();
            }
            if (type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type) && type.GetGenericArguments().Length == 1)
            {
                return type.GetGenericArguments()[0];
            }
            return null;
        }
    }
}
