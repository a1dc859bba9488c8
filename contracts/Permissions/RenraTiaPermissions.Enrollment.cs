/*
 * Permissions of enrollment: class rosters (enrolling at the counter and changing an enrollment's
 * state) and enrollment orders with their payments, refunds and finance reports.
 */
using Volo.Abp.Authorization.Permissions;

namespace RenraTia.Permissions;

public static partial class RenraTiaPermissions
{
    /// <summary>
    /// Enrollments defines Enroll and Edit but has no Create or Delete name.
    /// </summary>
    public static class Enrollments
    {
        public const string Default = GroupName + ".Enrollments";
        public const string Enroll = Default + ".Enroll";
        public const string Edit = Default + ".Edit";
    }

    /// <summary>
    /// Orders add Pay, Cancel and Refund beside Create, and all four extend
    /// EnrollmentOrders.Default.
    /// </summary>
    public static class EnrollmentOrders
    {
        public const string Default = GroupName + ".EnrollmentOrders";
        public const string Create = Default + ".Create";
        public const string Pay = Default + ".Pay";
        public const string Cancel = Default + ".Cancel";
        public const string Refund = Default + ".Refund";
    }
}

public class EnrollmentPermissionDefinitionProvider : RenraTiaPermissionDefinitionProviderBase
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = GetGroup(context);
        // Default goes first and the action names follow, the same order used for the order
        // permissions below.
        AddWithChildren(group, RenraTiaPermissions.Enrollments.Default, RenraTiaPermissions.Enrollments.Enroll,
            RenraTiaPermissions.Enrollments.Edit);
        AddWithChildren(group, RenraTiaPermissions.EnrollmentOrders.Default, RenraTiaPermissions.EnrollmentOrders.Create,
            RenraTiaPermissions.EnrollmentOrders.Pay, RenraTiaPermissions.EnrollmentOrders.Cancel, RenraTiaPermissions.EnrollmentOrders.Refund);
    }
}
