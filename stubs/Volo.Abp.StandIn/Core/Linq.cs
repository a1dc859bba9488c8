/*
 * Stand-in for Volo.Abp.Linq: runs a query asynchronously through EF Core when the query comes from
 * EF, synchronously otherwise.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<T[]> ToArrayAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<int> CountAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<long> LongCountAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<bool> AnyAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<bool> AnyAsync<T>(IQueryable<T> queryable, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default);
        Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> queryable, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default);
        Task<T> FirstAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<T?> SingleOrDefaultAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<T?> MaxAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<T?> MinAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<TResult?> MaxAsync<T, TResult>(IQueryable<T> queryable, Expression<Func<T, TResult>> selector, CancellationToken cancellationToken = default);
        Task<TResult?> MinAsync<T, TResult>(IQueryable<T> queryable, Expression<Func<T, TResult>> selector, CancellationToken cancellationToken = default);
        Task<decimal> SumAsync<T>(IQueryable<T> queryable, Expression<Func<T, decimal>> selector, CancellationToken cancellationToken = default);
        Task<decimal?> SumAsync<T>(IQueryable<T> queryable, Expression<Func<T, decimal?>> selector, CancellationToken cancellationToken = default);
        Task<int> SumAsync<T>(IQueryable<T> queryable, Expression<Func<T, int>> selector, CancellationToken cancellationToken = default);
        Task<int?> SumAsync<T>(IQueryable<T> queryable, Expression<Func<T, int?>> selector, CancellationToken cancellationToken = default);
        Task<long> SumAsync<T>(IQueryable<T> queryable, Expression<Func<T, long>> selector, CancellationToken cancellationToken = default);
        Task<long?> SumAsync<T>(IQueryable<T> queryable, Expression<Func<T, long?>> selector, CancellationToken cancellationToken = default);
        Task<double> SumAsync<T>(IQueryable<T> queryable, Expression<Func<T, double>> selector, CancellationToken cancellationToken = default);
    }

    public class AsyncQueryableExecuter : IAsyncQueryableExecuter, ISingletonDependency
    {
        private static bool IsEf<T>(IQueryable<T> q) => q.Provider is IAsyncQueryProvider;

        public async Task<List<T>> ToListAsync<T>(IQueryable<T> q, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.ToListAsync(q, ct) : q.ToList();
        public async Task<T[]> ToArrayAsync<T>(IQueryable<T> q, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.ToArrayAsync(q, ct) : q.ToArray();
        public async Task<int> CountAsync<T>(IQueryable<T> q, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.CountAsync(q, ct) : q.Count();
        public async Task<long> LongCountAsync<T>(IQueryable<T> q, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.LongCountAsync(q, ct) : q.LongCount();
        public async Task<bool> AnyAsync<T>(IQueryable<T> q, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.AnyAsync(q, ct) : q.Any();
        public Task<bool> AnyAsync<T>(IQueryable<T> q, Expression<Func<T, bool>> predicate, CancellationToken ct = default)
            => AnyAsync(q.Where(predicate), ct);
        public async Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> q, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(q, ct) : q.FirstOrDefault();
        public Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> q, Expression<Func<T, bool>> predicate, CancellationToken ct = default)
            => FirstOrDefaultAsync(q.Where(predicate), ct);
        public async Task<T> FirstAsync<T>(IQueryable<T> q, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.FirstAsync(q, ct) : q.First();
        public async Task<T?> SingleOrDefaultAsync<T>(IQueryable<T> q, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.SingleOrDefaultAsync(q, ct) : q.SingleOrDefault();
        public async Task<T?> MaxAsync<T>(IQueryable<T> q, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.MaxAsync(q, ct) : q.Max();
        public async Task<T?> MinAsync<T>(IQueryable<T> q, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.MinAsync(q, ct) : q.Min();
        public async Task<TResult?> MaxAsync<T, TResult>(IQueryable<T> q, Expression<Func<T, TResult>> s, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.MaxAsync(q, s, ct) : q.Max(s);
        public async Task<TResult?> MinAsync<T, TResult>(IQueryable<T> q, Expression<Func<T, TResult>> s, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.MinAsync(q, s, ct) : q.Min(s);
        public async Task<decimal> SumAsync<T>(IQueryable<T> q, Expression<Func<T, decimal>> s, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.SumAsync(q, s, ct) : q.Sum(s);
        public async Task<decimal?> SumAsync<T>(IQueryable<T> q, Expression<Func<T, decimal?>> s, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.SumAsync(q, s, ct) : q.Sum(s);
        public async Task<int> SumAsync<T>(IQueryable<T> q, Expression<Func<T, int>> s, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.SumAsync(q, s, ct) : q.Sum(s);
        public async Task<int?> SumAsync<T>(IQueryable<T> q, Expression<Func<T, int?>> s, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.SumAsync(q, s, ct) : q.Sum(s);
        public async Task<long> SumAsync<T>(IQueryable<T> q, Expression<Func<T, long>> s, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.SumAsync(q, s, ct) : q.Sum(s);
        public async Task<long?> SumAsync<T>(IQueryable<T> q, Expression<Func<T, long?>> s, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.SumAsync(q, s, ct) : q.Sum(s);
        public async Task<double> SumAsync<T>(IQueryable<T> q, Expression<Func<T, double>> s, CancellationToken ct = default)
            => IsEf(q) ? await EntityFrameworkQueryableExtensions.SumAsync(q, s, ct) : q.Sum(s);
    }
}
