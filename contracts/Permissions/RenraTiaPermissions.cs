/*
 * Permission names of the project, one nested class per feature (each area adds its own file to
 * this partial class), and the helper its definition providers share.
 */
using RenraTia.Localization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Localization;

namespace RenraTia.Permissions;

public static partial class RenraTiaPermissions
{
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
    protected static PermissionGroupDefinition GetGroup(IPermissionDefinitionContext context)
        => context.GetGroupOrNull(RenraTiaPermissions.GroupName) ?? context.AddGroup(RenraTiaPermissions.GroupName, L("Permission:RenraTia"));

    protected static LocalizableString L(string name) => LocalizableString.Create<RenraTiaResource>(name);

    /// <summary>Adds a permission with the given child permissions (e.g. Create, Edit, Delete).</summary>
    protected static PermissionDefinition AddWithChildren(PermissionGroupDefinition group, string name, params string[] children)
    {
        var permission = group.AddPermission(name, L("Permission:" + name[(RenraTiaPermissions.GroupName.Length + 1)..]));
        foreach (var child in children)
        {
            permission.AddChild(child, L("Permission:" + child[(child.LastIndexOf('.') + 1)..]));
        }
        return permission;
    }
}

public class RenraTiaPermissionDefinitionProvider : RenraTiaPermissionDefinitionProviderBase
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = GetGroup(context);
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
