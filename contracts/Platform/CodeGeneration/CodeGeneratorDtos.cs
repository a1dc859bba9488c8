/*
 * DTOs and the app service interface of the code generator: tables, one table's columns, and the
 * generated scaffold files.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Platform.CodeGeneration;

/// <summary>
/// EstimatedRowCount is a long, unlike the int ColumnCount. HasPrimaryKey is reported for each
/// table in the list.
/// </summary>
public class TableSummaryDto
{
    public string Name { get; set; } = null!;
    public string? Comment { get; set; }
    public int ColumnCount { get; set; }
    public long EstimatedRowCount { get; set; }
    public bool HasPrimaryKey { get; set; }
}

public class TableDetailDto
{
    public string Name { get; set; } = null!;
    public string? Comment { get; set; }
    public List<TableColumnDto> Columns { get; set; } = [];
}

/// <summary>
/// Pairs the database column (Name, DataType) with its C# mapping (CSharpType, PropertyName).
/// MaxLength is nullable, and IsAuditField marks columns flagged as audit fields.
/// </summary>
public class TableColumnDto
{
    public string Name { get; set; } = null!;
    public string DataType { get; set; } = null!;
    public string CSharpType { get; set; } = null!;
    public string PropertyName { get; set; } = null!;
    public bool IsNullable { get; set; }
    public bool IsPrimaryKey { get; set; }
    public bool IsIdentity { get; set; }
    public int? MaxLength { get; set; }
    public string? Comment { get; set; }
    public bool IsAuditField { get; set; }
}

/// <summary>
/// TableName is the only non-null input. EntityName and ModuleName are nullable, and GenerateUi is
/// a plain flag.
/// </summary>
public class GenerateCodeInput
{
    public string TableName { get; set; } = null!;
    public string? EntityName { get; set; }
    public string? ModuleName { get; set; }
    public bool GenerateUi { get; set; }
}

/// <summary>
/// The output carries the entity, table, module and permission prefix names as non-null strings.
/// Files and Warnings start as empty lists.
/// </summary>
public class GeneratedResultDto
{
    public string EntityName { get; set; } = null!;
    public string TableName { get; set; } = null!;
    public string ModuleName { get; set; } = null!;
    public string PermissionPrefix { get; set; } = null!;
    public List<GeneratedFileDto> Files { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
}

/// <summary>
/// Each generated file is a path with its full content; Language is nullable.
/// </summary>
public class GeneratedFileDto
{
    public string Path { get; set; } = null!;
    public string Content { get; set; } = null!;
    public string? Language { get; set; }
}

public interface ICodeGeneratorAppService : IApplicationService
{
    Task<ListResultDto<TableSummaryDto>> GetTablesAsync();
    Task<TableDetailDto> GetTableAsync(string tableName);
    Task<GeneratedResultDto> GenerateAsync(GenerateCodeInput input);
}
