/*
 * Permission names of the project, one nested class per feature (each area adds its own file to
 * this partial class), and the helper its definition providers share.
 */
using RenraTia.Localization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Localization;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Permissions;

public static partial class RenraTiaPermissions
{
    /// <summary>
    /// This is the prefix of every permission name and the name of the single group.
    /// AddWithChildren skips its length plus one dot to find the feature segment, so changing it
    /// changes every permission name built from it.
    /// </summary>
    public const string GroupName = "RenraTia";

    public static class SysDictTypes
    {
        public const string Default = GroupName + ".SysDictTypes";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    public static class SysDictDatas
    {
        public const string Default = GroupName + ".SysDictDatas";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    /// <summary>
    /// Caches and ScheduledJobs appear in the host-only list, so they and their children are
    /// host-side permissions. The two SysDict features are defined for both sides.
    /// </summary>
    public static class Caches
    {
        public const string Default = GroupName + ".Caches";
        public const string Manage = Default + ".Manage";
    }

    public static class ScheduledJobs
    {
        public const string Default = GroupName + ".ScheduledJobs";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
        public const string Run = Default + ".Run";
    }
}

/// <summary>Base of the project's permission providers: all of them add to the one RenraTia group.</summary>
public abstract class RenraTiaPermissionDefinitionProviderBase : PermissionDefinitionProvider
{
    /// <summary>
    /// Returns the RenraTia group if another provider already added it, and creates it otherwise.
    /// Because of this, the providers sharing the group can run in any order without adding it
    /// twice.
    /// </summary>
    protected static PermissionGroupDefinition GetGroup(IPermissionDefinitionContext context)
        => context.GetGroupOrNull(RenraTiaPermissions.GroupName) ?? context.AddGroup(RenraTiaPermissions.GroupName, L("Permission:RenraTia"));

    /// <summary>
    /// Builds a localizable string for the given key in RenraTiaResource.
    /// </summary>
    protected static LocalizableString L(string name) => LocalizableString.Create<RenraTiaResource>(name);

    /// <summary>The platform's own pages, which act across tenants: only the host holds them.</summary>
    private static readonly string[] HostOnly =
    [
        "TenantDomains", "TenantDatabases", "ContentPublish", "TenantProfiles", "TenantCodeSettings", "TenantEditions",
        "TenantSubscriptions", "SubscriptionOrders", "InvoiceRequests", "BillingReconciliation", "InvoiceOcrSettings",
        "SystemMonitor", "CodeGenerator", "AiSettings", "SmsSettings", "FileStorage", "OnlineUsers", "ScheduledJobs", "Caches"
    ];

    /// <summary>Adds a permission with the given child permissions (e.g. Create, Edit, Delete).</summary>
    protected static PermissionDefinition AddWithChildren(PermissionGroupDefinition group, string name, params string[] children)
    {
        // Takes the first segment after "RenraTia.". For "RenraTia.Attendances.Submit" it skips 9
        // characters, splits "Attendances.Submit" on dots and keeps "Attendances". A name shorter
        // than 9 characters makes the range throw.
        var feature = name[(RenraTiaPermissions.GroupName.Length + 1)..].Split('.')[0];
        // The lookup is an exact, case-sensitive match against HostOnly. For example,
        // "FileStorage" gives Host and "Attendances" gives Both.
        var side = HostOnly.Contains(feature) ? MultiTenancySides.Host : MultiTenancySides.Both;
        // The display key is everything after the prefix. For example, "RenraTia.EducationReports"
        // gets "Permission:EducationReports".
        var permission = group.AddPermission(name, L("Permission:" + name[(RenraTiaPermissions.GroupName.Length + 1)..]), side);
        foreach (var child in children)
        {
            // A child takes its parent's side, and its key comes from the text after the last dot.
            // So "RenraTia.ScheduledJobs.Run" uses "Permission:Run", and children are added one
            // level deep only.
            permission.AddChild(child, L("Permission:" + child[(child.LastIndexOf('.') + 1)..]), side);
        }
        // The definition is returned so a caller could add more children; the providers here
        // ignore it.
        return permission;
    }
}

public class RenraTiaPermissionDefinitionProvider : RenraTiaPermissionDefinitionProviderBase
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = GetGroup(context);
        // Each SysDict feature gets Create, Edit and Delete children, Caches gets only Manage, and
        // ScheduledJobs adds Run to the usual three.
        AddWithChildren(group, RenraTiaPermissions.SysDictTypes.Default,
            RenraTiaPermissions.SysDictTypes.Create, RenraTiaPermissions.SysDictTypes.Edit, RenraTiaPermissions.SysDictTypes.Delete);
        AddWithChildren(group, RenraTiaPermissions.SysDictDatas.Default,
            RenraTiaPermissions.SysDictDatas.Create, RenraTiaPermissions.SysDictDatas.Edit, RenraTiaPermissions.SysDictDatas.Delete);
        AddWithChildren(group, RenraTiaPermissions.Caches.Default, RenraTiaPermissions.Caches.Manage);
        AddWithChildren(group, RenraTiaPermissions.ScheduledJobs.Default,
            RenraTiaPermissions.ScheduledJobs.Create, RenraTiaPermissions.ScheduledJobs.Edit,
            RenraTiaPermissions.ScheduledJobs.Delete, RenraTiaPermissions.ScheduledJobs.Run);
    }
}
