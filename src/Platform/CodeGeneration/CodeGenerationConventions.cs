/*
 * Naming and type conventions of the code generator: PostgreSQL types to C# types, identifiers to
 * Pascal/camel case, the columns that the generated entity's base classes already carry, entity
 * names from table names ("AppScheduledJobs" -> "ScheduledJob") and plurals.
 */
using System.Text;

namespace RenraTia.Platform.CodeGeneration;

public static class CodeGenerationConventions
{
    /// <summary>Columns of FullAuditedAggregateRoot and IMultiTenant, compared without case or underscores.</summary>
    private static readonly HashSet<string> AuditFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "CreationTime", "CreatorId", "LastModificationTime", "LastModifierId", "IsDeleted", "DeleterId", "DeletionTime",
        "TenantId", "ExtraProperties", "ConcurrencyStamp"
    };

    public static string MapType(DbColumnInfo column)
    {
        var type = column.DataType.ToLowerInvariant() switch
        {
            "uuid" => "Guid",
            "smallint" => "short",
            "integer" => "int",
            "bigint" => "long",
            "boolean" => "bool",
            "numeric" or "money" => "decimal",
            "real" => "float",
            "double precision" => "double",
            "date" => "DateTime",
            "time without time zone" or "time with time zone" or "interval" => "TimeSpan",
            "bytea" => "byte[]",
            var t when t.StartsWith("timestamp") => "DateTime",
            _ => "string"
        };
        return column.IsNullable ? type + "?" : type;
    }

    /// <summary>Words split at any character that is not a letter or digit, each starting upper-case: "course_title" -> "CourseTitle".</summary>
    public static string ToPascalCase(string name)
    {
        var sb = new StringBuilder();
        var upper = true;
        foreach (var ch in name)
        {
            if (!char.IsLetterOrDigit(ch))
            {
                upper = true;
                continue;
            }
            sb.Append(upper ? char.ToUpperInvariant(ch) : ch);
            upper = false;
        }
        return sb.ToString();
    }

    public static string ToCamelCase(string name)
    {
        var pascal = ToPascalCase(name);
        return pascal.Length == 0 ? pascal : char.ToLowerInvariant(pascal[0]) + pascal[1..];
    }

    public static bool IsAuditField(string columnName) => AuditFields.Contains(columnName.Replace("_", ""));

    /// <summary>The table name without the "App" prefix, in Pascal case and singular.</summary>
    public static string InferEntityName(string tableName)
    {
        var name = tableName.StartsWith("App", StringComparison.Ordinal) && tableName.Length > 3 ? tableName[3..] : tableName;
        return Singularize(ToPascalCase(name));
    }

    public static string Pluralize(string name)
    {
        if (name.EndsWith('y') && name.Length > 1 && !"aeiou".Contains(char.ToLowerInvariant(name[^2])))
        {
            return name[..^1] + "ies";
        }
        if (name.EndsWith('s') || name.EndsWith('x') || name.EndsWith('z') || name.EndsWith("ch") || name.EndsWith("sh"))
        {
            return name + "es";
        }
        return name + "s";
    }

    /// <summary>The initializer written after "{ get; set; }": non-nullable strings start empty.</summary>
    public static string DefaultValueSuffix(string csharpType) => csharpType == "string" ? " = string.Empty;" : "";

    private static string Singularize(string name)
    {
        if (name.EndsWith("ies") && name.Length > 3)
        {
            return name[..^3] + "y";
        }
        if (new[] { "sses", "uses", "xes", "zes", "ches", "shes" }.Any(name.EndsWith))
        {
            return name[..^2];
        }
        return name.EndsWith('s') && !name.EndsWith("ss") ? name[..^1] : name;
    }
}
