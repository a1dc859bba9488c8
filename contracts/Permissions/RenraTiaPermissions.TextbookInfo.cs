/*
 * Permissions of the textbook catalogue and of the tenant textbook grants.
 */
using Volo.Abp.Authorization.Permissions;

namespace RenraTia.Permissions;

public static partial class RenraTiaPermissions
{
    /// <summary>
    /// Each catalogue feature below has the same shape: a Default permission with Create, Edit and
    /// Delete constants built on it as children.
    /// </summary>
    public static class PublishingHouses
    {
        public const string Default = GroupName + ".PublishingHouses";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    public static class Subjects
    {
        public const string Default = GroupName + ".Subjects";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    public static class Textbooks
    {
        public const string Default = GroupName + ".Textbooks";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    public static class Volumes
    {
        public const string Default = GroupName + ".Volumes";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    public static class Units
    {
        public const string Default = GroupName + ".Units";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    /// <summary>
    /// Grants have only a Manage child, whose name resolves to
    /// "RenraTia.TenantTextbookGrants.Manage".
    /// </summary>
    public static class TenantTextbookGrants
    {
        public const string Default = GroupName + ".TenantTextbookGrants";
        public const string Manage = Default + ".Manage";
    }
}

public class TextbookInfoPermissionDefinitionProvider : RenraTiaPermissionDefinitionProviderBase
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = GetGroup(context);
        // All six features here are outside the host-only list, so tenants as well as the host can
        // be granted them. Children take their parent's side.
        AddWithChildren(group, RenraTiaPermissions.PublishingHouses.Default, RenraTiaPermissions.PublishingHouses.Create,
            RenraTiaPermissions.PublishingHouses.Edit, RenraTiaPermissions.PublishingHouses.Delete);
        // Children take their display key from the last segment only. Create under
        // PublishingHouses and Create under Subjects therefore both use "Permission:Create", and
        // one translation serves all of them.
        AddWithChildren(group, RenraTiaPermissions.Subjects.Default, RenraTiaPermissions.Subjects.Create,
            RenraTiaPermissions.Subjects.Edit, RenraTiaPermissions.Subjects.Delete);
        AddWithChildren(group, RenraTiaPermissions.Textbooks.Default, RenraTiaPermissions.Textbooks.Create,
            RenraTiaPermissions.Textbooks.Edit, RenraTiaPermissions.Textbooks.Delete);
        AddWithChildren(group, RenraTiaPermissions.Volumes.Default, RenraTiaPermissions.Volumes.Create,
            RenraTiaPermissions.Volumes.Edit, RenraTiaPermissions.Volumes.Delete);
        AddWithChildren(group, RenraTiaPermissions.Units.Default, RenraTiaPermissions.Units.Create,
            RenraTiaPermissions.Units.Edit, RenraTiaPermissions.Units.Delete);
        // TenantTextbookGrants is not in the host-only list either, so it is defined for both
        // sides.
        AddWithChildren(group, RenraTiaPermissions.TenantTextbookGrants.Default, RenraTiaPermissions.TenantTextbookGrants.Manage);
    }
}
