/*
 * Reads the tables of the current schema from PostgreSQL's information_schema (types, nullability,
 * lengths, identity, primary keys) and pg_catalog (comments, estimated row counts).
 */
using RenraTia.Data;
using RenraTia.Platform.CodeGeneration;
using Volo.Abp.DependencyInjection;

namespace RenraTia.EntityFrameworkCore.Platform.CodeGeneration;

/// <summary>
/// Each call runs one query through IReadOnlyQueryExecutor and groups the returned column rows into
/// tables.
/// </summary>
public class PostgreSqlCodeGenerationSchemaReader : ICodeGenerationSchemaReader, ITransientDependency
{
    private const string Sql = @"SELECT c.table_name AS ""TableName"", obj_description(cls.oid, 'pg_class') AS ""TableComment"",
       GREATEST(cls.reltuples, 0)::bigint AS ""EstimatedRowCount"",
       c.column_name AS ""Name"", c.data_type AS ""DataType"", c.is_nullable = 'YES' AS ""IsNullable"",
       (c.is_identity = 'YES' OR COALESCE(c.column_default, '') LIKE 'nextval(%') AS ""IsIdentity"",
       c.character_maximum_length::int AS ""MaxLength"", col_description(cls.oid, c.ordinal_position::int) AS ""Comment"",
       EXISTS (SELECT 1 FROM information_schema.table_constraints tc
               JOIN information_schema.key_column_usage k
                 ON k.constraint_schema = tc.constraint_schema AND k.constraint_name = tc.constraint_name
               WHERE tc.constraint_type = 'PRIMARY KEY' AND tc.table_schema = c.table_schema
                 AND tc.table_name = c.table_name AND k.column_name = c.column_name) AS ""IsPrimaryKey""
FROM information_schema.columns c
JOIN information_schema.tables t
  ON t.table_schema = c.table_schema AND t.table_name = c.table_name AND t.table_type = 'BASE TABLE'
JOIN pg_catalog.pg_namespace n ON n.nspname = c.table_schema
JOIN pg_catalog.pg_class cls ON cls.relnamespace = n.oid AND cls.relname = c.table_name
WHERE c.table_schema = current_schema() AND (@Table IS NULL OR c.table_name = @Table)
ORDER BY c.table_name, c.ordinal_position";

    private readonly IReadOnlyQueryExecutor _queryExecutor;

    public PostgreSqlCodeGenerationSchemaReader(IReadOnlyQueryExecutor queryExecutor)
    {
        _queryExecutor = queryExecutor;
    }

    public Task<List<DbTableInfo>> GetTablesAsync() => ReadAsync(null);

    /// <summary>
    /// Returns null when the current schema has no base table of exactly that name.
    /// </summary>
    public async Task<DbTableInfo?> GetTableAsync(string tableName) => (await ReadAsync(tableName)).FirstOrDefault();

    private async Task<List<DbTableInfo>> ReadAsync(string? tableName)
    {
        var rows = await _queryExecutor.QueryAsync<ColumnRow>(Sql, new { Table = tableName });
        // GroupBy keeps the row order, so tables come out by name and each table's columns by
        // ordinal position. The repeated table fields are taken from the group's first row.
        return rows.GroupBy(r => r.TableName).Select(g => new DbTableInfo
        {
            Name = g.Key,
            Comment = g.First().TableComment,
            EstimatedRowCount = g.First().EstimatedRowCount,
            Columns = g.Select(r => new DbColumnInfo
            {
                Name = r.Name,
                DataType = r.DataType,
                IsNullable = r.IsNullable,
                IsPrimaryKey = r.IsPrimaryKey,
                IsIdentity = r.IsIdentity,
                MaxLength = r.MaxLength,
                Comment = r.Comment
            }).ToList()
        }).ToList();
    }

    /// <summary>
    /// Dapper fills these properties from the query's quoted aliases, which match their names
    /// exactly. MaxLength stays null for columns without a character length.
    /// </summary>
    private class ColumnRow
    {
        public string TableName { get; set; } = null!;
        public string? TableComment { get; set; }
        public long EstimatedRowCount { get; set; }
        public string Name { get; set; } = null!;
        public string DataType { get; set; } = null!;
        public bool IsNullable { get; set; }
        public bool IsIdentity { get; set; }
        public int? MaxLength { get; set; }
        public string? Comment { get; set; }
        public bool IsPrimaryKey { get; set; }
    }
}
