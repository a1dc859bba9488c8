/*
 * Stand-in for Volo.Abp.EntityFrameworkCore: the DbContext base (audit properties, concurrency
 * stamps, tenant ids, soft delete, IMultiTenant/ISoftDelete filters switchable through IDataFilter,
 * extra properties as JSON, local entity events) and the unit-of-work DbContext provider that uses
 * the current tenant's connection string, or the host's for a DbContext marked [IgnoreMultiTenancy].
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.EntityFrameworkCore
{
    public interface IAbpEfCoreDbContext
    {
        IServiceProvider? ServiceProvider { get; set; }
        void ApplyAbpConventions(ModelBuilder modelBuilder);
        void BeginTransaction(System.Data.IsolationLevel? isolationLevel);
    }

    public abstract class AbpDbContext<TDbContext> : DbContext, IAbpEfCoreDbContext, IUnitOfWorkResource
        where TDbContext : DbContext
    {
        private Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? _transaction;

        public IServiceProvider? ServiceProvider { get; set; }

        protected ICurrentTenant? CurrentTenant => ServiceProvider?.GetService<ICurrentTenant>();
        protected IDataFilter? DataFilter => ServiceProvider?.GetService<IDataFilter>();

        protected Guid? CurrentTenantId => CurrentTenant?.Id;
        protected bool IsMultiTenantFilterEnabled => DataFilter?.IsEnabled<IMultiTenant>() ?? false;
        protected bool IsSoftDeleteFilterEnabled => DataFilter?.IsEnabled<ISoftDelete>() ?? false;

        protected AbpDbContext(DbContextOptions<TDbContext> options) : base(options) { }

        /// <summary>For a context derived from TDbContext (same model, its own options).</summary>
        protected AbpDbContext(DbContextOptions options) : base(options) { }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // ABP's own AbpDbContext applies its conventions inside OnModelCreating, so there a
            // derived context must call base.OnModelCreating. This stub instead swaps in
            // AbpModelCustomizer, so the conventions run after the derived OnModelCreating whether
            // or not it calls the base.
            optionsBuilder.ReplaceService<IModelCustomizer, AbpModelCustomizer>();
            base.OnConfiguring(optionsBuilder);
        }

        public virtual void ApplyAbpConventions(ModelBuilder modelBuilder)
        {
            modelBuilder.Ignore<ExtraPropertyDictionary>();
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(t => !t.IsOwned() && t.BaseType == null).ToList())
            {
                var clrType = entityType.ClrType;
                var builder = modelBuilder.Entity(clrType);
                if (typeof(IHasConcurrencyStamp).IsAssignableFrom(clrType))
                {
                    builder.Property(nameof(IHasConcurrencyStamp.ConcurrencyStamp)).IsConcurrencyToken().HasMaxLength(40);
                }
                if (typeof(IHasExtraProperties).IsAssignableFrom(clrType))
                {
                    // Extra properties are kept only as one JSON column. ABP also maps properties
                    // configured through its object extension manager to their own columns, and
                    // this stub does not.
                    builder.Property<ExtraPropertyDictionary>(nameof(IHasExtraProperties.ExtraProperties))
                        .HasConversion(
                            v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                            v => string.IsNullOrEmpty(v) ? new ExtraPropertyDictionary() : JsonSerializer.Deserialize<ExtraPropertyDictionary>(v, (JsonSerializerOptions?)null) ?? new ExtraPropertyDictionary(),
                            new ValueComparer<ExtraPropertyDictionary>(
                                (a, b) => JsonSerializer.Serialize(a, (JsonSerializerOptions?)null) == JsonSerializer.Serialize(b, (JsonSerializerOptions?)null),
                                v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null).GetHashCode(),
                                v => new ExtraPropertyDictionary(v)));
                }
                if ((typeof(IMultiTenant).IsAssignableFrom(clrType) || typeof(ISoftDelete).IsAssignableFrom(clrType)))
                {
                    var method = typeof(AbpDbContext<TDbContext>).GetMethod(nameof(CreateFilterExpression),
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.MakeGenericMethod(clrType);
                    builder.HasQueryFilter((LambdaExpression)method.Invoke(this, null)!);
                }
            }
        }

        protected virtual Expression<Func<TEntity, bool>> CreateFilterExpression<TEntity>() where TEntity : class
        {
            Expression<Func<TEntity, bool>>? expression = null;
            if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
            {
                expression = e => !IsSoftDeleteFilterEnabled || !EF.Property<bool>(e, "IsDeleted");
            }
            if (typeof(IMultiTenant).IsAssignableFrom(typeof(TEntity)))
            {
                Expression<Func<TEntity, bool>> tenantFilter = e => !IsMultiTenantFilterEnabled || EF.Property<Guid?>(e, "TenantId") == CurrentTenantId;
                expression = expression == null ? tenantFilter : Combine(expression, tenantFilter);
            }
            return expression!;
        }

        private static Expression<Func<T, bool>> Combine<T>(Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            var parameter = Expression.Parameter(typeof(T), "e");
            var body = Expression.AndAlso(
                new ParameterReplacer(left.Parameters[0], parameter).Visit(left.Body),
                new ParameterReplacer(right.Parameters[0], parameter).Visit(right.Body));
            return Expression.Lambda<Func<T, bool>>(body, parameter);
        }

        private sealed class ParameterReplacer(ParameterExpression from, ParameterExpression to) : ExpressionVisitor
        {
            protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : base.VisitParameter(node);
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
            => SaveChangesAsync(acceptAllChangesOnSuccess).GetAwaiter().GetResult();

        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            var total = 0;
            for (var round = 0; round < 5; round++)
            {
                ChangeTracker.DetectChanges();
                var changes = ChangeTracker.Entries()
                    .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
                    .ToList();
                if (changes.Count == 0)
                {
                    break;
                }

                var events = new List<(object Entity, EntityChangeType Change)>();
                foreach (var entry in changes)
                {
                    var change = ApplyAbpConcepts(entry);
                    if (change.HasValue)
                    {
                        events.Add((entry.Entity, change.Value));
                    }
                }

                try
                {
                    total += await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
                }
                catch (DbUpdateConcurrencyException ex)
                {
                    throw new AbpDbConcurrencyException(ex.Message, ex);
                }

                // Events are published straight after each save round, and changes made by
                // handlers are saved by the next round, up to five rounds. ABP instead queues
                // entity events on the current unit of work and publishes them as that unit of
                // work completes.
                await PublishEntityEventsAsync(events);
            }
            return total;
        }

        protected virtual EntityChangeType? ApplyAbpConcepts(EntityEntry entry)
        {
            var clock = ServiceProvider?.GetService<IClock>();
            var now = clock?.Now ?? DateTime.Now;
            var userId = ServiceProvider?.GetService<ICurrentUser>()?.Id;
            var entity = entry.Entity;
            switch (entry.State)
            {
                case EntityState.Added:
                    if (entity is IEntity<Guid> guidEntity && guidEntity.Id == Guid.Empty)
                    {
                        entry.Property("Id").CurrentValue = ServiceProvider?.GetService<IGuidGenerator>()?.Create() ?? Guid.NewGuid();
                    }
                    if (entity is IHasConcurrencyStamp stamped && string.IsNullOrEmpty(stamped.ConcurrencyStamp))
                    {
                        stamped.ConcurrencyStamp = Guid.NewGuid().ToString("N");
                    }
                    if (entity is IMultiTenant multiTenant && multiTenant.TenantId == null && CurrentTenantId.HasValue)
                    {
                        entry.Property("TenantId").CurrentValue = CurrentTenantId;
                    }
                    if (entity is IHasCreationTime creation && creation.CreationTime == default)
                    {
                        entry.Property(nameof(IHasCreationTime.CreationTime)).CurrentValue = now;
                    }
                    if (entity is IMayHaveCreator creator && creator.CreatorId == null && userId.HasValue)
                    {
                        entry.Property(nameof(IMayHaveCreator.CreatorId)).CurrentValue = userId;
                    }
                    return EntityChangeType.Created;

                case EntityState.Modified:
                    if (entity is ISoftDelete { IsDeleted: true } && entry.Property("IsDeleted").IsModified)
                    {
                        SetDeletionAuditProperties(entry, now, userId);
                        UpdateConcurrencyStamp(entry);
                        return EntityChangeType.Deleted;
                    }
                    if (!entry.Properties.Any(p => p.IsModified) && !entry.References.Any(r => r.IsModified))
                    {
                        return null;
                    }
                    if (entity is IHasModificationTime)
                    {
                        entry.Property(nameof(IHasModificationTime.LastModificationTime)).CurrentValue = now;
                    }
                    if (entity is IModificationAuditedObject)
                    {
                        entry.Property(nameof(IModificationAuditedObject.LastModifierId)).CurrentValue = userId;
                    }
                    UpdateConcurrencyStamp(entry);
                    return EntityChangeType.Updated;

                case EntityState.Deleted:
                    if (entity is ISoftDelete)
                    {
                        entry.State = EntityState.Modified;
                        entry.Property("IsDeleted").CurrentValue = true;
                        SetDeletionAuditProperties(entry, now, userId);
                        UpdateConcurrencyStamp(entry);
                    }
                    return EntityChangeType.Deleted;
            }
            return null;
        }

        private static void SetDeletionAuditProperties(EntityEntry entry, DateTime now, Guid? userId)
        {
            if (entry.Entity is IHasDeletionTime)
            {
                entry.Property(nameof(IHasDeletionTime.DeletionTime)).CurrentValue = now;
            }
            if (entry.Entity is IDeletionAuditedObject)
            {
                entry.Property(nameof(IDeletionAuditedObject.DeleterId)).CurrentValue = userId;
            }
        }

        private static void UpdateConcurrencyStamp(EntityEntry entry)
        {
            if (entry.Entity is IHasConcurrencyStamp stamped)
            {
                var property = entry.Property(nameof(IHasConcurrencyStamp.ConcurrencyStamp));
                property.OriginalValue = stamped.ConcurrencyStamp;
                property.CurrentValue = Guid.NewGuid().ToString("N");
            }
        }

        protected virtual async Task PublishEntityEventsAsync(List<(object Entity, EntityChangeType Change)> events)
        {
            var eventBus = ServiceProvider?.GetService<ILocalEventBus>();
            if (eventBus == null)
            {
                return;
            }
            foreach (var (entity, change) in events)
            {
                var eventType = change switch
                {
                    EntityChangeType.Created => typeof(EntityCreatedEventData<>),
                    EntityChangeType.Updated => typeof(EntityUpdatedEventData<>),
                    _ => typeof(EntityDeletedEventData<>)
                };
                var eventData = Activator.CreateInstance(eventType.MakeGenericType(entity.GetType()), entity)!;
                await eventBus.PublishAsync(eventData.GetType(), eventData);
            }
        }

        async Task IUnitOfWorkResource.SaveChangesAsync(CancellationToken cancellationToken) => await SaveChangesAsync(cancellationToken);

        public void BeginTransaction(System.Data.IsolationLevel? isolationLevel)
        {
            _transaction = isolationLevel.HasValue
                ? Database.BeginTransaction(isolationLevel.Value)
                : Database.BeginTransaction();
        }

        async Task IUnitOfWorkResource.CommitAsync(CancellationToken cancellationToken)
        {
            if (_transaction != null)
            {
                await _transaction.CommitAsync(cancellationToken);
                await _transaction.DisposeAsync();
                _transaction = null;
            }
        }

        async Task IUnitOfWorkResource.RollbackAsync(CancellationToken cancellationToken)
        {
            if (_transaction != null)
            {
                await _transaction.RollbackAsync(cancellationToken);
            }
        }
    }

    /// <summary>Applies the ABP conventions after the context's own OnModelCreating.</summary>
    public class AbpModelCustomizer : RelationalModelCustomizer
    {
        public AbpModelCustomizer(ModelCustomizerDependencies dependencies) : base(dependencies) { }

        public override void Customize(ModelBuilder modelBuilder, DbContext context)
        {
            base.Customize(modelBuilder, context);
            (context as IAbpEfCoreDbContext)?.ApplyAbpConventions(modelBuilder);
        }
    }

    public class AbpDbContextConfigurationContext
    {
        public string ConnectionString { get; }
        public DbContextOptionsBuilder DbContextOptions { get; }
        public IServiceProvider ServiceProvider { get; }

        public AbpDbContextConfigurationContext(string connectionString, DbContextOptionsBuilder builder, IServiceProvider serviceProvider)
        {
            ConnectionString = connectionString;
            DbContextOptions = builder;
            ServiceProvider = serviceProvider;
        }
    }

    public class AbpDbContextOptions
    {
        internal List<Action<AbpDbContextConfigurationContext>> Configurators { get; } = [];

        public void Configure(Action<AbpDbContextConfigurationContext> action) => Configurators.Add(action);
    }

    public interface IDbContextProvider<TDbContext> where TDbContext : DbContext
    {
        Task<TDbContext> GetDbContextAsync();
    }

    /// <summary>One DbContext per unit of work and connection string.</summary>
    public class UnitOfWorkDbContextProvider<TDbContext> : IDbContextProvider<TDbContext>, ITransientDependency
        where TDbContext : DbContext
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public UnitOfWorkDbContextProvider(IServiceProvider serviceProvider, IUnitOfWorkManager unitOfWorkManager)
        {
            _serviceProvider = serviceProvider;
            _unitOfWorkManager = unitOfWorkManager;
        }

        public async Task<TDbContext> GetDbContextAsync()
        {
            var uow = _unitOfWorkManager.Current as UnitOfWork
                      ?? throw new AbpException("A DbContext can only be created inside a unit of work!");
            string connectionString;
            using (typeof(TDbContext).IsDefined(typeof(IgnoreMultiTenancyAttribute), true)
                       ? _serviceProvider.GetRequiredService<ICurrentTenant>().Change(null) : null)
            {
                // Only the default connection string is resolved here. ABP's provider passes the
                // name from the context's ConnectionStringName attribute, so a context bound to a
                // named connection string gets the default one in this stub.
                connectionString = await _serviceProvider.GetRequiredService<IConnectionStringResolver>().ResolveAsync();
            }
            var key = $"{typeof(TDbContext).FullName}_{connectionString}";
            if (uow.FindResource(key) is TDbContext existing)
            {
                return existing;
            }

            var dbContext = CreateDbContext(_serviceProvider, connectionString);
            if (uow.Options.IsTransactional && dbContext is IAbpEfCoreDbContext abpDbContext)
            {
                abpDbContext.BeginTransaction(uow.Options.IsolationLevel);
            }
            uow.AddResource(key, (IUnitOfWorkResource)dbContext);
            return dbContext;
        }

        /// <summary>Builds a context outside any unit of work (schema creation, seeding, provisioning).</summary>
        public static TDbContext CreateDbContext(IServiceProvider serviceProvider, string connectionString)
        {
            var builder = new DbContextOptionsBuilder<TDbContext>();
            var options = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<AbpDbContextOptions>>().Value;
            var context = new AbpDbContextConfigurationContext(connectionString, builder, serviceProvider);
            foreach (var configure in options.Configurators)
            {
                configure(context);
            }
            var dbContext = ActivatorUtilities.CreateInstance<TDbContext>(serviceProvider, builder.Options);
            if (dbContext is IAbpEfCoreDbContext abp)
            {
                abp.ServiceProvider = serviceProvider;
            }
            return dbContext;
        }
    }
}
