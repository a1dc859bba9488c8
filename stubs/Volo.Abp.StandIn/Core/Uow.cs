/*
 * Stand-in for Volo.Abp.Uow: an ambient unit of work that owns the DbContexts (one per connection
 * string) and their transactions, saves and commits on CompleteAsync and discards on Dispose without
 * completion. Begin without requiresNew joins the surrounding unit of work.
 */
using System.Data;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Uow
{
    public class AbpUnitOfWorkOptions
    {
        public bool IsTransactional { get; set; }
        public IsolationLevel? IsolationLevel { get; set; }
        public int? Timeout { get; set; }
    }

    public interface IUnitOfWork : IDisposable
    {
        Guid Id { get; }
        AbpUnitOfWorkOptions Options { get; }
        IUnitOfWork? Outer { get; }
        bool IsCompleted { get; }
        IDictionary<string, object> Items { get; }
        Task SaveChangesAsync(CancellationToken cancellationToken = default);
        Task CompleteAsync(CancellationToken cancellationToken = default);
        Task RollbackAsync(CancellationToken cancellationToken = default);
        void OnCompleted(Func<Task> handler);
    }

    /// <summary>A resource (a DbContext) that a unit of work saves, commits and disposes.</summary>
    public interface IUnitOfWorkResource : IDisposable
    {
        Task SaveChangesAsync(CancellationToken cancellationToken);
        Task CommitAsync(CancellationToken cancellationToken);
        Task RollbackAsync(CancellationToken cancellationToken);
    }

    public interface IUnitOfWorkManager
    {
        IUnitOfWork? Current { get; }
        IUnitOfWork Begin(AbpUnitOfWorkOptions options, bool requiresNew = false);
    }

    public static class UnitOfWorkManagerExtensions
    {
        public static IUnitOfWork Begin(this IUnitOfWorkManager manager, bool requiresNew = false, bool isTransactional = false,
            IsolationLevel? isolationLevel = null, int? timeout = null)
            => manager.Begin(new AbpUnitOfWorkOptions { IsTransactional = isTransactional, IsolationLevel = isolationLevel, Timeout = timeout }, requiresNew);
    }

    public class UnitOfWorkManager : IUnitOfWorkManager, ISingletonDependency
    {
        private static readonly AsyncLocal<UnitOfWork?> Ambient = new();

        public IUnitOfWork? Current
        {
            get
            {
                var uow = Ambient.Value;
                while (uow != null && (uow.IsDisposed || uow.IsCompleted))
                {
                    uow = uow.OuterUow;
                }
                return uow;
            }
        }

        public IUnitOfWork Begin(AbpUnitOfWorkOptions options, bool requiresNew = false)
        {
            var current = Current;
            if (current != null && !requiresNew)
            {
                return new ChildUnitOfWork(current);
            }

            var uow = new UnitOfWork(options, (UnitOfWork?)current);
            Ambient.Value = uow;
            uow.Disposed += () => Ambient.Value = uow.OuterUow;
            return uow;
        }
    }

    public class UnitOfWork : IUnitOfWork
    {
        private readonly List<Func<Task>> _completedHandlers = [];
        private readonly Dictionary<string, IUnitOfWorkResource> _resources = new();

        public Guid Id { get; } = Guid.NewGuid();
        public AbpUnitOfWorkOptions Options { get; }
        public IUnitOfWork? Outer => OuterUow;
        internal UnitOfWork? OuterUow { get; }
        public bool IsCompleted { get; private set; }
        public bool IsDisposed { get; private set; }
        public IDictionary<string, object> Items { get; } = new Dictionary<string, object>();
        internal event Action? Disposed;

        public UnitOfWork(AbpUnitOfWorkOptions options, UnitOfWork? outer)
        {
            Options = options;
            OuterUow = outer;
        }

        public IUnitOfWorkResource? FindResource(string key) => _resources.GetOrDefault(key);

        public void AddResource(string key, IUnitOfWorkResource resource) => _resources[key] = resource;

        public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            foreach (var resource in _resources.Values.ToList())
            {
                await resource.SaveChangesAsync(cancellationToken);
            }
        }

        /// <summary>
        /// RollbackAsync sets no flag, so a later CompleteAsync still saves and commits. ABP's
        /// CompleteAsync returns at once after a rollback.
        /// </summary>
        public async Task CompleteAsync(CancellationToken cancellationToken = default)
        {
            // A second CompleteAsync simply returns here. ABP throws when completion is requested
            // twice.
            if (IsCompleted)
            {
                return;
            }
            await SaveChangesAsync(cancellationToken);
            foreach (var resource in _resources.Values.ToList())
            {
                await resource.CommitAsync(cancellationToken);
            }
            IsCompleted = true;
            foreach (var handler in _completedHandlers)
            {
                await handler();
            }
        }

        public async Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            foreach (var resource in _resources.Values)
            {
                await resource.RollbackAsync(cancellationToken);
            }
        }

        public void OnCompleted(Func<Task> handler) => _completedHandlers.Add(handler);

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            foreach (var resource in _resources.Values)
            {
                resource.Dispose();
            }
            _resources.Clear();
            Disposed?.Invoke();
        }
    }

    /// <summary>A nested Begin: saving goes to the parent, completing and disposing do nothing.</summary>
    internal class ChildUnitOfWork : IUnitOfWork
    {
        private readonly IUnitOfWork _parent;

        public ChildUnitOfWork(IUnitOfWork parent) { _parent = parent; }

        public Guid Id => _parent.Id;
        public AbpUnitOfWorkOptions Options => _parent.Options;
        public IUnitOfWork? Outer => _parent.Outer;
        public bool IsCompleted => _parent.IsCompleted;
        public IDictionary<string, object> Items => _parent.Items;
        public Task SaveChangesAsync(CancellationToken cancellationToken = default) => _parent.SaveChangesAsync(cancellationToken);
        public Task CompleteAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task RollbackAsync(CancellationToken cancellationToken = default) => _parent.RollbackAsync(cancellationToken);
        public void OnCompleted(Func<Task> handler) => _parent.OnCompleted(handler);
        public void Dispose() { }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface)]
    public class UnitOfWorkAttribute : Attribute
    {
        public bool? IsTransactional { get; set; }
        public bool IsDisabled { get; set; }
        public IsolationLevel? IsolationLevel { get; set; }

        public UnitOfWorkAttribute() { }

        public UnitOfWorkAttribute(bool isTransactional)
        {
            IsTransactional = isTransactional;
        }
    }
}
