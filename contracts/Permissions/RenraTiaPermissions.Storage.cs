/*
 * Permission of the file storage page (overview, health, migration).
 */
using Volo.Abp.Authorization.Permissions;

namespace RenraTia.Permissions;

public static partial class RenraTiaPermissions
{
    public static class FileStorage
    {
        public const string Default = GroupName + ".FileStorage";
    }
}

public class StoragePermissionDefinitionProvider : RenraTiaPermissionDefinitionProviderBase
{
    public override void Define(IPermissionDefinitionContext context)
    {
        // No children are passed, so only the one permission, "RenraTia.FileStorage", is defined.
        // Its feature segment "FileStorage" is in the host-only list, so it is defined for the
        // host side only.
        AddWithChildren(GetGroup(context), RenraTiaPermissions.FileStorage.Default);
    }
}
