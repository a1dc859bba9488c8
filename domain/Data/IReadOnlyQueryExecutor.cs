/*
 * Read-only SQL for reports and monitoring: parameters as given (an anonymous object or a
 * name-value dictionary), rows mapped to T by column name, scalars converted to the asked type.
 */
namespace RenraTia.Data;

public interface IReadOnlyQueryExecutor
{
    Task<List<T>> QueryAsync<T>(string sql, object? parameters = null, CancellationToken cancellationToken = default);

    Task<T?> QueryFirstOrDefaultAsync<T>(string sql, object? parameters = null, CancellationToken cancellationToken = default);

    Task<T> ExecuteScalarAsync<T>(string sql, object? parameters = null, CancellationToken cancellationToken = default);
}
