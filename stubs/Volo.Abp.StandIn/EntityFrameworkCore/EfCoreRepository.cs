/*
 * Stand-in for Volo.Abp.EntityFrameworkCore repositories: IRepository over the unit of work's
 * DbContext. includeDetails loads the aggregate's child entities (navigations to non-root types).
 */
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Guids;
using Volo.Abp.Linq;

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore
{
    public class EfCoreRepository<TDbContext, TEntity> : IRepository<TEntity>
        where TDbContext : DbContext
        where TEntity : class, IEntity
    {
        private readonly IDbContextProvider<TDbContext> _dbContextProvider;

        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;

        public IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();

        public EfCoreRepository(IDbContextProvider<TDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        protected virtual Task<TDbContext> GetDbContextAsync() => _dbContextProvider.GetDbContextAsync();

        protected virtual async Task<DbSet<TEntity>> GetDbSetAsync() => (await GetDbContextAsync()).Set<TEntity>();

        public virtual async Task<IQueryable<TEntity>> GetQueryableAsync() => (await GetDbSetAsync()).AsQueryable();

        /// <summary>
        /// ABP's default WithDetailsAsync applies only a DefaultWithDetailsFunc configured in
        /// AbpEntityOptions and otherwise returns the plain query. This stub instead includes every
        /// navigation whose target is not an aggregate root, one level deep. For example, for an
        /// Order that has Lines and a Customer root, only Lines is loaded.
        /// </summary>
        public virtual async Task<IQueryable<TEntity>> WithDetailsAsync()
        {
            var dbContext = await GetDbContextAsync();
            IQueryable<TEntity> query = dbContext.Set<TEntity>();
            var entityType = dbContext.Model.FindEntityType(typeof(TEntity));
            if (entityType != null)
            {
                foreach (var navigation in entityType.GetNavigations())
                {
                    if (!typeof(IAggregateRoot).IsAssignableFrom(navigation.TargetEntityType.ClrType))
                    {
                        query = query.Include(navigation.Name);
                    }
                }
            }
            return query;
        }

        public virtual async Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object>>[] propertySelectors)
        {
            var query = await GetQueryableAsync();
            foreach (var selector in propertySelectors)
            {
                query = query.Include(selector);
            }
            return query;
        }

        protected async Task<IQueryable<TEntity>> QueryAsync(bool includeDetails)
            => includeDetails ? await WithDetailsAsync() : await GetQueryableAsync();

        public virtual async Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default)
            => await (await QueryAsync(includeDetails)).ToListAsync(cancellationToken);

        public virtual async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default)
            => await (await QueryAsync(includeDetails)).Where(predicate).ToListAsync(cancellationToken);

        public virtual async Task<long> GetCountAsync(CancellationToken cancellationToken = default)
            => await (await GetQueryableAsync()).LongCountAsync(cancellationToken);

        public virtual async Task<List<TEntity>> GetPagedListAsync(int skipCount, int maxResultCount, string sorting, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            var query = await QueryAsync(includeDetails);
            if (!sorting.IsNullOrWhiteSpace())
            {
                query = query.OrderBy(sorting);
            }
            return await query.Skip(skipCount).Take(maxResultCount).ToListAsync(cancellationToken);
        }

        public virtual async Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await (await QueryAsync(includeDetails)).Where(predicate).SingleOrDefaultAsync(cancellationToken);

        public virtual async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await FindAsync(predicate, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity));

        public virtual async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            if (entity is IEntity<Guid> guidEntity && guidEntity.Id == Guid.Empty)
            {
                EntityHelper.TrySetId(guidEntity, GuidGenerator.Create);
            }
            var dbContext = await GetDbContextAsync();
            var saved = (await dbContext.Set<TEntity>().AddAsync(entity, cancellationToken)).Entity;
            if (autoSave)
            {
                await dbContext.SaveChangesAsync(cancellationToken);
            }
            return saved;
        }

        public virtual async Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities)
            {
                await InsertAsync(entity, false, cancellationToken);
            }
            if (autoSave)
            {
                await (await GetDbContextAsync()).SaveChangesAsync(cancellationToken);
            }
        }

        public virtual async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            if (dbContext.Entry(entity).State == EntityState.Detached)
            {
                dbContext.Update(entity);
            }
            if (autoSave)
            {
                await dbContext.SaveChangesAsync(cancellationToken);
            }
            return entity;
        }

        public virtual async Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities)
            {
                await UpdateAsync(entity, false, cancellationToken);
            }
            if (autoSave)
            {
                await (await GetDbContextAsync()).SaveChangesAsync(cancellationToken);
            }
        }

        public virtual async Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            dbContext.Set<TEntity>().Remove(entity);
            if (autoSave)
            {
                await dbContext.SaveChangesAsync(cancellationToken);
            }
        }

        public virtual async Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            dbContext.Set<TEntity>().RemoveRange(entities);
            if (autoSave)
            {
                await dbContext.SaveChangesAsync(cancellationToken);
            }
        }

        public virtual async Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var entities = await (await GetQueryableAsync()).Where(predicate).ToListAsync(cancellationToken);
            await DeleteManyAsync(entities, autoSave, cancellationToken);
        }

        public virtual async Task DeleteDirectAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
            => await (await GetDbSetAsync()).Where(predicate).ExecuteDeleteAsync(cancellationToken);
    }

    public class EfCoreRepository<TDbContext, TEntity, TKey> : EfCoreRepository<TDbContext, TEntity>, IRepository<TEntity, TKey>
        where TDbContext : DbContext
        where TEntity : class, IEntity<TKey>
    {
        public EfCoreRepository(IDbContextProvider<TDbContext> dbContextProvider) : base(dbContextProvider) { }

        public virtual async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await FindAsync(id, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity), id);

        public virtual async Task<TEntity?> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await (await QueryAsync(includeDetails)).Where(e => e.Id!.Equals(id)).FirstOrDefaultAsync(cancellationToken);

        public virtual async Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var entity = await FindAsync(id, false, cancellationToken);
            if (entity != null)
            {
                await DeleteAsync(entity, autoSave, cancellationToken);
            }
        }

        public virtual async Task DeleteManyAsync(IEnumerable<TKey> ids, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var idList = ids.ToList();
            var entities = await (await GetQueryableAsync()).Where(e => idList.Contains(e.Id)).ToListAsync(cancellationToken);
            await DeleteManyAsync(entities, autoSave, cancellationToken);
        }
    }
}

namespace Volo.Abp.EntityFrameworkCore
{
    /// <summary>Registers IRepository&lt;T&gt; / IRepository&lt;T,TKey&gt; for every entity of the given DbContext.</summary>
    public static class AbpEfCoreServiceCollectionExtensions
    {
        /// <summary>
        /// ABP registers default repositories only when AddDefaultRepositories is called in the
        /// options, and then by default only for aggregate roots. This stub registers them, with no
        /// option, for the entity type of every public DbSet property.
        /// </summary>
        public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services)
            where TDbContext : DbContext
        {
            services.AddTransient<IDbContextProvider<TDbContext>, UnitOfWorkDbContextProvider<TDbContext>>();
            foreach (var property in typeof(TDbContext).GetProperties())
            {
                if (!property.PropertyType.IsGenericType || property.PropertyType.GetGenericTypeDefinition() != typeof(DbSet<>))
                {
                    continue;
                }
                var entityType = property.PropertyType.GetGenericArguments()[0];
                AddRepository<TDbContext>(services, entityType);
            }
            return services;
        }

        public static void AddRepository<TDbContext>(IServiceCollection services, Type entityType) where TDbContext : DbContext
        {
            var generic = typeof(Volo.Abp.Domain.Repositories.EntityFrameworkCore.EfCoreRepository<,>).MakeGenericType(typeof(TDbContext), entityType);
            services.AddTransient(typeof(IRepository<>).MakeGenericType(entityType), generic);
            services.AddTransient(typeof(IReadOnlyRepository<>).MakeGenericType(entityType), generic);
            var keyInterface = entityType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntity<>));
            if (keyInterface != null)
            {
                var keyType = keyInterface.GetGenericArguments()[0];
                var keyed = typeof(Volo.Abp.Domain.Repositories.EntityFrameworkCore.EfCoreRepository<,,>).MakeGenericType(typeof(TDbContext), entityType, keyType);
                services.AddTransient(typeof(IRepository<,>).MakeGenericType(entityType, keyType), keyed);
                services.AddTransient(typeof(IReadOnlyRepository<,>).MakeGenericType(entityType, keyType), keyed);
                services.AddTransient(typeof(IBasicRepository<,>).MakeGenericType(entityType, keyType), keyed);
            }
        }
    }
}
