/*
 * Permissions of approval tickets: all tickets (Manage also approves steps that name no approver)
 * and one's own tickets.
 */
using Volo.Abp.Authorization.Permissions;

namespace RenraTia.Permissions;

public static partial class RenraTiaPermissions
{
    public static class Reviews
    {
        public const string Default = GroupName + ".Reviews";
        public const string Manage = Default + ".Manage";
    }

    public const string MyReviews = GroupName + ".MyReviews";
}

public class ReviewsPermissionDefinitionProvider : RenraTiaPermissionDefinitionProviderBase
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = GetGroup(context);
        AddWithChildren(group, RenraTiaPermissions.Reviews.Default, RenraTiaPermissions.Reviews.Manage);
        AddWithChildren(group, RenraTiaPermissions.MyReviews);
    }
}
