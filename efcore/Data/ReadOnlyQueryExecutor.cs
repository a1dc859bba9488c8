/*
 * IReadOnlyQueryExecutor with Dapper over Npgsql, on the current tenant's own database when it
 * has one (IConnectionStringResolver), each call on its own connection.
 */
using Dapper;
using Npgsql;
using RenraTia.Data;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;

namespace RenraTia.EntityFrameworkCore.Data;

/// <summary>
/// Registered as transient, so each consumer gets its own instance; it keeps no connection between
/// calls.
/// </summary>
public class ReadOnlyQueryExecutor : IReadOnlyQueryExecutor, ITransientDependency
{
    private readonly IConnectionStringResolver _connectionStringResolver;

    public ReadOnlyQueryExecutor(IConnectionStringResolver connectionStringResolver)
    {
        _connectionStringResolver = connectionStringResolver;
    }

    /// <summary>
    /// Dapper opens the closed connection for the command and closes it afterwards, and the await
    /// using then disposes it. An empty result gives an empty list, not null.
    /// </summary>
    public async Task<List<T>> QueryAsync<T>(string sql, object? parameters = null, CancellationToken cancellationToken = default)
    {
        await using var connection = await CreateConnectionAsync();
        return (await connection.QueryAsync<T>(new CommandDefinition(sql, parameters, cancellationToken: cancellationToken))).AsList();
    }

    /// <summary>
    /// Returns default(T), which is null for reference types, when the query yields no row; any
    /// extra rows are ignored.
    /// </summary>
    public async Task<T?> QueryFirstOrDefaultAsync<T>(string sql, object? parameters = null, CancellationToken cancellationToken = default)
    {
        await using var connection = await CreateConnectionAsync();
        return await connection.QueryFirstOrDefaultAsync<T>(new CommandDefinition(sql, parameters, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Takes the first column of the first row. The ! only silences the compiler, so no row or a
    /// SQL NULL still comes back as default(T).
    /// </summary>
    public async Task<T> ExecuteScalarAsync<T>(string sql, object? parameters = null, CancellationToken cancellationToken = default)
    {
        await using var connection = await CreateConnectionAsync();
        return (await connection.ExecuteScalarAsync<T>(new CommandDefinition(sql, parameters, cancellationToken: cancellationToken)))!;
    }

    /// <summary>
    /// The connection string is resolved again on every call, so each call uses whichever tenant is
    /// current at that moment.
    /// </summary>
    private async Task<NpgsqlConnection> CreateConnectionAsync() => new(await _connectionStringResolver.ResolveAsync());
}
