/*
 * Permissions of the messaging area: notices, SMS gateway settings, numbering rules.
 */
using Volo.Abp.Authorization.Permissions;

namespace RenraTia.Permissions;

public static partial class RenraTiaPermissions
{
    /// <summary>
    /// Notices adds Publish beside the Create, Edit and Delete actions, and all four extend
    /// Default.
    /// </summary>
    public static class Notices
    {
        public const string Default = GroupName + ".Notices";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
        public const string Publish = Default + ".Publish";
    }

    /// <summary>
    /// SmsSettings and NumberingRules are plain names with no nested class and no action names.
    /// </summary>
    public const string SmsSettings = GroupName + ".SmsSettings";
    public const string NumberingRules = GroupName + ".NumberingRules";
}

public class MessagingPermissionDefinitionProvider : RenraTiaPermissionDefinitionProviderBase
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = GetGroup(context);
        AddWithChildren(group, RenraTiaPermissions.Notices.Default, RenraTiaPermissions.Notices.Create,
            RenraTiaPermissions.Notices.Edit, RenraTiaPermissions.Notices.Delete, RenraTiaPermissions.Notices.Publish);
        // Passes the name alone, with no further names after it.
        AddWithChildren(group, RenraTiaPermissions.SmsSettings);
        AddWithChildren(group, RenraTiaPermissions.NumberingRules);
    }
}
