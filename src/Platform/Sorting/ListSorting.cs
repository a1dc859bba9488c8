/*
 * Turns a list's sort text ("name desc, creationTime") into a Dynamic LINQ ordering that names
 * only the entity's own scalar properties, so no other text reaches OrderBy.
 */
namespace RenraTia.Platform.Sorting;

public static class ListSorting
{
    /// <summary>The checked ordering, or null when the text names no sortable property (callers then use their default).</summary>
    public static string? Resolve(Type entityType, string? sorting)
    {
        var parts = new List<string>();
        foreach (var item in (sorting ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var words = item.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var property = entityType.GetProperties().FirstOrDefault(p => p.Name.Equals(words[0], StringComparison.OrdinalIgnoreCase));
            var type = property == null ? null : Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var direction = words.Length == 2 ? words[1].ToLowerInvariant() : "asc";
            if (type == null || words.Length > 2 || direction is not ("asc" or "desc")
                || !(type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                     || type == typeof(DateTime) || type == typeof(Guid) || type == typeof(TimeOnly)))
            {
                continue;
            }
            parts.Add(property!.Name + " " + direction);
        }
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }
}
