/*
 * Permissions of multi-tenancy: entry domains, tenant databases and provisioning, content
 * publishing, tenant profiles (view, edit, recalculate modes, inspect a tenant) and tenant codes.
 */
using Volo.Abp.Authorization.Permissions;

namespace RenraTia.Permissions;

public static partial class RenraTiaPermissions
{
    public static class TenantDomains
    {
        public const string Default = GroupName + ".TenantDomains";
        public const string Manage = Default + ".Manage";
    }

    public static class TenantDatabases
    {
        public const string Default = GroupName + ".TenantDatabases";
        public const string Manage = Default + ".Manage";
    }

    public static class ContentPublish
    {
        public const string Default = GroupName + ".ContentPublish";
        public const string Manage = Default + ".Manage";
    }

    /// <summary>
    /// Has no Default constant: all four names are written out from GroupName with
    /// ".TenantProfiles." in between, and View takes the leading slot in the call below.
    /// </summary>
    public static class TenantProfiles
    {
        public const string View = GroupName + ".TenantProfiles.View";
        public const string Manage = GroupName + ".TenantProfiles.Manage";
        public const string Provision = GroupName + ".TenantProfiles.Provision";
        public const string Impersonate = GroupName + ".TenantProfiles.Impersonate";
    }

    /// <summary>
    /// A plain name with no nested class or actions.
    /// </summary>
    public const string TenantCodeSettings = GroupName + ".TenantCodeSettings";
}

public class MultiTenancyPermissionDefinitionProvider : RenraTiaPermissionDefinitionProviderBase
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = GetGroup(context);
        AddWithChildren(group, RenraTiaPermissions.TenantDomains.Default, RenraTiaPermissions.TenantDomains.Manage);
        AddWithChildren(group, RenraTiaPermissions.TenantDatabases.Default, RenraTiaPermissions.TenantDatabases.Manage);
        AddWithChildren(group, RenraTiaPermissions.ContentPublish.Default, RenraTiaPermissions.ContentPublish.Manage);
        // View is passed first and the other three names after it, the same position that Default
        // takes in the other calls.
        AddWithChildren(group, RenraTiaPermissions.TenantProfiles.View, RenraTiaPermissions.TenantProfiles.Manage,
            RenraTiaPermissions.TenantProfiles.Provision, RenraTiaPermissions.TenantProfiles.Impersonate);
        AddWithChildren(group, RenraTiaPermissions.TenantCodeSettings);
    }
}
