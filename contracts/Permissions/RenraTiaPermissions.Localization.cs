/*
 * Permissions of the languages and localization texts pages.
 */
using Volo.Abp.Authorization.Permissions;

namespace RenraTia.Permissions;

public static partial class RenraTiaPermissions
{
    /// <summary>
    /// Languages has a single action, Manage, built on Default.
    /// </summary>
    public static class Languages
    {
        public const string Default = GroupName + ".Languages";
        public const string Manage = Default + ".Manage";
    }
}

public class LocalizationPermissionDefinitionProvider : RenraTiaPermissionDefinitionProviderBase
{
    public override void Define(IPermissionDefinitionContext context)
    {
        // Fetches the group inline, since this provider makes only this one call.
        AddWithChildren(GetGroup(context), RenraTiaPermissions.Languages.Default, RenraTiaPermissions.Languages.Manage);
    }
}
