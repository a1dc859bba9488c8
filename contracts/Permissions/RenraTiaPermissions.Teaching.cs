/*
 * Permissions of teaching: attendance, consumption, student leaves, lesson reviews, the teacher's
 * portal, the education dashboard and reports (teacher pay on its own).
 */
using Volo.Abp.Authorization.Permissions;

namespace RenraTia.Permissions;

public static partial class RenraTiaPermissions
{
    /// <summary>
    /// None of the teaching features are in the host-only list. Every permission in this file,
    /// children included, is therefore defined for both host and tenants.
    /// </summary>
    public static class Attendances
    {
        public const string Default = GroupName + ".Attendances";
        public const string Submit = Default + ".Submit";
        public const string Manage = Default + ".Manage";
    }

    public static class Consumptions
    {
        public const string Default = GroupName + ".Consumptions";
        public const string Manage = Default + ".Manage";
    }

    public static class StudentLeaves
    {
        public const string Default = GroupName + ".StudentLeaves";
        public const string Manage = Default + ".Manage";
    }

    public static class LessonReviews
    {
        public const string Default = GroupName + ".LessonReviews";
        public const string Manage = Default + ".Manage";
    }

    public static class InstructorPortal
    {
        /// <summary>
        /// This feature has no Default constant. The name resolves to
        /// "RenraTia.InstructorPortal.Access", and the segment used for the host-only check is
        /// "InstructorPortal".
        /// </summary>
        public const string Access = GroupName + ".InstructorPortal.Access";
    }

    public static class EducationDashboard
    {
        public const string Default = GroupName + ".EducationDashboard";
    }

    public static class EducationReports
    {
        public const string Default = GroupName + ".EducationReports";
        /// <summary>
        /// This is a child of EducationReports. Its display key comes from the last dot segment
        /// only, giving "Permission:TeacherPay".
        /// </summary>
        public const string TeacherPay = Default + ".TeacherPay";
    }
}

public class TeachingPermissionDefinitionProvider : RenraTiaPermissionDefinitionProviderBase
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = GetGroup(context);
        // The group is fetched once and shared by every call below. Each call defines one parent
        // with its children one level under it.
        AddWithChildren(group, RenraTiaPermissions.Attendances.Default, RenraTiaPermissions.Attendances.Submit,
            RenraTiaPermissions.Attendances.Manage);
        AddWithChildren(group, RenraTiaPermissions.Consumptions.Default, RenraTiaPermissions.Consumptions.Manage);
        AddWithChildren(group, RenraTiaPermissions.StudentLeaves.Default, RenraTiaPermissions.StudentLeaves.Manage);
        AddWithChildren(group, RenraTiaPermissions.LessonReviews.Default, RenraTiaPermissions.LessonReviews.Manage);
        // This is a single permission with no children. Its display key is everything after the
        // group prefix, "Permission:InstructorPortal.Access".
        AddWithChildren(group, RenraTiaPermissions.InstructorPortal.Access);
        AddWithChildren(group, RenraTiaPermissions.EducationDashboard.Default);
        AddWithChildren(group, RenraTiaPermissions.EducationReports.Default, RenraTiaPermissions.EducationReports.TeacherPay);
    }
}
