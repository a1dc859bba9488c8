/*
 * Permissions of organization, data scope, logs, security settings, sessions and open API clients.
 */
using Volo.Abp.Authorization.Permissions;

namespace RenraTia.Permissions;

public static partial class RenraTiaPermissions
{
    /// <summary>
    /// ManageMembers is an extra action beside Create, Edit and Delete, and all four extend
    /// Default.
    /// </summary>
    public static class OrganizationUnits
    {
        public const string Default = GroupName + ".OrganizationUnits";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
        public const string ManageMembers = Default + ".ManageMembers";
    }

    public static class Positions
    {
        public const string Default = GroupName + ".Positions";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    public static class DataScopes
    {
        public const string Default = GroupName + ".DataScopes";
        public const string Manage = Default + ".Manage";
    }

    /// <summary>
    /// Flat names with no nested class. Define passes all of these to AddWithChildren one at a time
    /// through the loop.
    /// </summary>
    public const string AuditLogs = GroupName + ".AuditLogs";
    public const string SecurityLogs = GroupName + ".SecurityLogs";
    public const string SystemLogs = GroupName + ".SystemLogs";
    public const string SecuritySettings = GroupName + ".SecuritySettings";
    public const string LoginSessions = GroupName + ".LoginSessions";
    public const string ApiCallLogs = GroupName + ".ApiCallLogs";
    /// <summary>
    /// Uses a ".TwoFactor." segment even though no TwoFactor class or Default name exists for it.
    /// </summary>
    public const string TwoFactorResetOthers = GroupName + ".TwoFactor.ResetOthers";

    public static class FieldSecurity
    {
        public const string Default = GroupName + ".FieldSecurity";
        public const string Manage = Default + ".Manage";
    }

    /// <summary>
    /// Holds only ViewPlain and no Default, so its name is written out from GroupName instead of
    /// built on a parent constant.
    /// </summary>
    public static class SensitiveData
    {
        /// <summary>See personal data unmasked while data masking is on.</summary>
        public const string ViewPlain = GroupName + ".SensitiveData.ViewPlain";
    }

    public static class OnlineUsers
    {
        public const string Default = GroupName + ".OnlineUsers";
        public const string ForceLogout = Default + ".ForceLogout";
    }

    public static class ApiClients
    {
        public const string Default = GroupName + ".ApiClients";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string ResetSecret = Default + ".ResetSecret";
        public const string Delete = Default + ".Delete";
    }
}

public class SecurityPermissionDefinitionProvider : RenraTiaPermissionDefinitionProviderBase
{
    public override void Define(IPermissionDefinitionContext context)
    {
        // The group is fetched once and shared by the nested-class calls and the loop below.
        var group = GetGroup(context);
        AddWithChildren(group, RenraTiaPermissions.OrganizationUnits.Default, RenraTiaPermissions.OrganizationUnits.Create,
            RenraTiaPermissions.OrganizationUnits.Edit, RenraTiaPermissions.OrganizationUnits.Delete, RenraTiaPermissions.OrganizationUnits.ManageMembers);
        AddWithChildren(group, RenraTiaPermissions.Positions.Default, RenraTiaPermissions.Positions.Create,
            RenraTiaPermissions.Positions.Edit, RenraTiaPermissions.Positions.Delete);
        AddWithChildren(group, RenraTiaPermissions.DataScopes.Default, RenraTiaPermissions.DataScopes.Manage);
        // Loops over the names that have no action names of their own, including
        // SensitiveData.ViewPlain from its nested class; the array order is the order of the
        // calls.
        foreach (var name in new[]
                 {
                     RenraTiaPermissions.AuditLogs, RenraTiaPermissions.SecurityLogs, RenraTiaPermissions.SystemLogs,
                     RenraTiaPermissions.SecuritySettings, RenraTiaPermissions.LoginSessions, RenraTiaPermissions.ApiCallLogs,
                     RenraTiaPermissions.TwoFactorResetOthers, RenraTiaPermissions.SensitiveData.ViewPlain
                 })
        {
            // Called with a single name, so nothing follows it in the call.
            AddWithChildren(group, name);
        }
        // These three classes pair Default with their actions, as the calls before the loop do.
        AddWithChildren(group, RenraTiaPermissions.FieldSecurity.Default, RenraTiaPermissions.FieldSecurity.Manage);
        AddWithChildren(group, RenraTiaPermissions.OnlineUsers.Default, RenraTiaPermissions.OnlineUsers.ForceLogout);
        AddWithChildren(group, RenraTiaPermissions.ApiClients.Default, RenraTiaPermissions.ApiClients.Create,
            RenraTiaPermissions.ApiClients.Edit, RenraTiaPermissions.ApiClients.ResetSecret, RenraTiaPermissions.ApiClients.Delete);
    }
}
