/*
 * The database schema as the code generator reads it: tables with their comment, estimated row
 * count and columns (PostgreSQL type name, nullability, key, identity, length, comment).
 */
namespace RenraTia.Platform.CodeGeneration;

public interface ICodeGenerationSchemaReader
{
    Task<List<DbTableInfo>> GetTablesAsync();

    Task<DbTableInfo?> GetTableAsync(string tableName);
}

public class DbTableInfo
{
    public string Name { get; set; } = null!;
    public string? Comment { get; set; }
    public long EstimatedRowCount { get; set; }
    public List<DbColumnInfo> Columns { get; set; } = [];
}

public class DbColumnInfo
{
    public string Name { get; set; } = null!;
    public string DataType { get; set; } = null!;
    public bool IsNullable { get; set; }
    public bool IsPrimaryKey { get; set; }
    public bool IsIdentity { get; set; }
    public int? MaxLength { get; set; }
    public string? Comment { get; set; }
}
