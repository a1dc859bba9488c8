/*
 * Stand-in for Volo.Abp.EventBus (local bus) and the entity event data of Volo.Abp.Ddd.Domain: a
 * published event reaches every registered ILocalEventHandler of its type or of a base type.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.EventBus
{
    public interface IEventHandler { }

    public interface ILocalEventHandler<in TEvent> : IEventHandler
    {
        Task HandleEventAsync(TEvent eventData);
    }
}

namespace Volo.Abp.EventBus.Local
{
    public interface ILocalEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class;
        Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true);
    }

    public class LocalEventBus : ILocalEventBus, ITransientDependency
    {
        private readonly IServiceProvider _serviceProvider;

        public LocalEventBus(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class
            => PublishAsync(typeof(TEvent), eventData, onUnitOfWorkComplete);

        /// <summary>
        /// The onUnitOfWorkComplete argument is ignored here, so handlers run at once. ABP's local
        /// bus holds the event until the current unit of work completes, if one is active.
        /// </summary>
        public async Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true)
        {
            for (var type = eventType; type != null && type != typeof(object); type = type.BaseType)
            {
                var handlerType = typeof(Volo.Abp.EventBus.ILocalEventHandler<>).MakeGenericType(type);
                var method = handlerType.GetMethod("HandleEventAsync")!;
                foreach (var handler in _serviceProvider.GetServices(handlerType))
                {
                    // If a handler throws, the exception ends the publish and the remaining
                    // handlers never run. ABP's bus runs every handler first and then rethrows the
                    // exceptions it collected.
                    await (Task)method.Invoke(handler, [eventData])!;
                }
            }
        }
    }
}

namespace Volo.Abp.Domain.Entities.Events
{
    [Serializable]
    public class EntityEventData<TEntity>
    {
        public TEntity Entity { get; }
        public EntityEventData(TEntity entity) { Entity = entity; }
    }

    [Serializable]
    public class EntityChangedEventData<TEntity> : EntityEventData<TEntity>
    {
        public EntityChangedEventData(TEntity entity) : base(entity) { }
    }

    [Serializable]
    public class EntityCreatedEventData<TEntity> : EntityChangedEventData<TEntity>
    {
        public EntityCreatedEventData(TEntity entity) : base(entity) { }
    }

    [Serializable]
    public class EntityUpdatedEventData<TEntity> : EntityChangedEventData<TEntity>
    {
        public EntityUpdatedEventData(TEntity entity) : base(entity) { }
    }

    [Serializable]
    public class EntityDeletedEventData<TEntity> : EntityChangedEventData<TEntity>
    {
        public EntityDeletedEventData(TEntity entity) : base(entity) { }
    }
}

namespace Volo.Abp.DistributedLocking
{
    public interface IAbpDistributedLockHandle : IAsyncDisposable { }

    public interface IAbpDistributedLock
    {
        Task<IAbpDistributedLockHandle?> TryAcquireAsync(string name, TimeSpan timeout = default, CancellationToken cancellationToken = default);
    }

    /// <summary>In-process lock per name (ABP's local provider; one host instance runs here).</summary>
    public class LocalAbpDistributedLock : IAbpDistributedLock, ISingletonDependency
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

        public async Task<IAbpDistributedLockHandle?> TryAcquireAsync(string name, TimeSpan timeout = default, CancellationToken cancellationToken = default)
        {
            var semaphore = _locks.GetOrAdd(name, _ => new SemaphoreSlim(1, 1));
            return await semaphore.WaitAsync(timeout, cancellationToken) ? new Handle(semaphore) : null;
        }

        private sealed class Handle(SemaphoreSlim semaphore) : IAbpDistributedLockHandle
        {
            public ValueTask DisposeAsync()
            {
                semaphore.Release();
                return ValueTask.CompletedTask;
            }
        }
    }
}
