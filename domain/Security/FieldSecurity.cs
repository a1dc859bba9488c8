/*
 * Field-level security: per role, whether a protected field of an entity may be viewed or edited,
 * and the catalogue of the fields the program checks.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Security;

public class FieldSecurityRule : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string EntityName { get; protected set; } = null!;
    public virtual string FieldName { get; protected set; } = null!;
    public virtual string RoleName { get; protected set; } = null!;
    public virtual bool AllowView { get; protected set; }
    public virtual bool AllowEdit { get; protected set; }
    public virtual bool IsEnabled { get; protected set; }
    public virtual string? Remark { get; protected set; }

    protected FieldSecurityRule()
    {
    }

    public FieldSecurityRule(Guid id, string entityName, string fieldName, string roleName, bool allowView, bool allowEdit, bool isEnabled, string? remark)
        : base(id)
    {
        EntityName = entityName;
        FieldName = fieldName;
        RoleName = roleName;
        AllowView = allowView;
        AllowEdit = allowEdit;
        IsEnabled = isEnabled;
        Remark = remark;
    }
}

/// <summary>The fields whose view and edit rights the program checks through IFieldSecurityEvaluator.</summary>
public static class FieldSecurityCatalog
{
    public static IReadOnlyList<(string Entity, string Field)> All { get; } =
    [
        ("Student", "Phone"),
        ("Student", "Email"),
        ("Guardian", "Phone")
    ];

    public static bool IsKnown(string entity, string field)
        => All.Any(x => string.Equals(x.Entity, entity, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(x.Field, field, StringComparison.OrdinalIgnoreCase));
}
