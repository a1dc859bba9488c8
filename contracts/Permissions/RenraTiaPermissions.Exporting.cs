/*
 * Permissions of the export center (with report subscriptions) and of the import history.
 */
using Volo.Abp.Authorization.Permissions;

namespace RenraTia.Permissions;

public static partial class RenraTiaPermissions
{
    public static class ExportCenter
    {
        public const string Default = GroupName + ".ExportCenter";
        /// <summary>See and act on every user's export jobs and report subscriptions.</summary>
        public const string Manage = Default + ".Manage";
    }

    public const string Imports = GroupName + ".Imports";
}

public class ExportingPermissionDefinitionProvider : RenraTiaPermissionDefinitionProviderBase
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = GetGroup(context);
        AddWithChildren(group, RenraTiaPermissions.ExportCenter.Default, RenraTiaPermissions.ExportCenter.Manage);
        AddWithChildren(group, RenraTiaPermissions.Imports);
    }
}
