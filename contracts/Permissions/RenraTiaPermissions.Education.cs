/*
 * Permissions of the education area: terms, courses, classes and their lessons, teachers and
 * students.
 */
using Volo.Abp.Authorization.Permissions;

namespace RenraTia.Permissions;

public static partial class RenraTiaPermissions
{
    /// <summary>
    /// Permission names are const strings. C# compiles a const value into every assembly that
    /// refers to it, so after a rename those assemblies must be rebuilt.
    /// </summary>
    public static class Terms
    {
        /// <summary>
        /// Built on the shared GroupName prefix, so every name in this class starts with the
        /// group's name followed by ".Terms".
        /// </summary>
        public const string Default = GroupName + ".Terms";
        /// <summary>
        /// Each action name is Default plus a suffix, e.g. Create is Default followed by ".Create",
        /// and so it changes whenever Default changes.
        /// </summary>
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    public static class Courses
    {
        public const string Default = GroupName + ".Courses";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    public static class CourseClasses
    {
        public const string Default = GroupName + ".CourseClasses";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    public static class Instructors
    {
        public const string Default = GroupName + ".Instructors";
        public const string Manage = Default + ".Manage";
    }

    public static class Students
    {
        public const string Default = GroupName + ".Students";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }
}

/// <summary>
/// Reuses the helpers of RenraTiaPermissionDefinitionProviderBase. Define only passes in names,
/// with each area's Default name first and its actions after it.
/// </summary>
public class EducationPermissionDefinitionProvider : RenraTiaPermissionDefinitionProviderBase
{
    public override void Define(IPermissionDefinitionContext context)
    {
        // The group is fetched once and reused for every call below.
        var group = GetGroup(context);
        AddWithChildren(group, RenraTiaPermissions.Terms.Default, RenraTiaPermissions.Terms.Create,
            RenraTiaPermissions.Terms.Edit, RenraTiaPermissions.Terms.Delete);
        AddWithChildren(group, RenraTiaPermissions.Courses.Default, RenraTiaPermissions.Courses.Create,
            RenraTiaPermissions.Courses.Edit, RenraTiaPermissions.Courses.Delete);
        AddWithChildren(group, RenraTiaPermissions.CourseClasses.Default, RenraTiaPermissions.CourseClasses.Create,
            RenraTiaPermissions.CourseClasses.Edit, RenraTiaPermissions.CourseClasses.Delete);
        // Instructors has one action, Manage, instead of the Create, Edit and Delete set that the
        // other areas here use.
        AddWithChildren(group, RenraTiaPermissions.Instructors.Default, RenraTiaPermissions.Instructors.Manage);
        AddWithChildren(group, RenraTiaPermissions.Students.Default, RenraTiaPermissions.Students.Create,
            RenraTiaPermissions.Students.Edit, RenraTiaPermissions.Students.Delete);
    }
}
