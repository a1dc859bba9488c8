/*
 * The project's DbContext. Each area adds its DbSets in its own partial file and its mappings as
 * IEntityTypeConfiguration classes in this assembly. Tables are named as ABP names them: "App" plus
 * the plural entity name for the project's entities, ABP's own names for the framework's.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Volo.Abp.EntityFrameworkCore;

namespace RenraTia.EntityFrameworkCore;

public partial class RenraTiaDbContext : AbpDbContext<RenraTiaDbContext>
{
    public const string DbTablePrefix = "App";

    public RenraTiaDbContext(DbContextOptions<RenraTiaDbContext> options)
        : base(options)
    {
    }

    protected RenraTiaDbContext(DbContextOptions options)
        : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        builder.ConfigureAbpFramework();
        builder.ApplyConfigurationsFromAssembly(typeof(RenraTiaDbContext).Assembly);

        foreach (var entityType in builder.Model.GetEntityTypes())
        {
            if (entityType.BaseType == null && !entityType.IsOwned() &&
                entityType.ClrType.Namespace?.StartsWith("RenraTia") == true &&
                ((IConventionEntityType)entityType).GetTableNameConfigurationSource() is null or ConfigurationSource.Convention)
            {
                entityType.SetTableName(DbTablePrefix + Pluralize(entityType.ClrType.Name));
            }
        }
    }

    public static string Pluralize(string name)
    {
        if (name.EndsWith('y') && name.Length > 1 && !"aeiou".Contains(name[^2]))
        {
            return name[..^1] + "ies";
        }
        if (name.EndsWith('s') || name.EndsWith('x') || name.EndsWith('z') || name.EndsWith("ch") || name.EndsWith("sh"))
        {
            return name + "es";
        }
        return name + "s";
    }
}
