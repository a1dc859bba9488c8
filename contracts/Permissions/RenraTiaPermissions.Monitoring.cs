/*
 * Permissions of the system monitor (with metric alerts), the AI settings and the code generator.
 */
using Volo.Abp.Authorization.Permissions;

namespace RenraTia.Permissions;

public static partial class RenraTiaPermissions
{
    /// <summary>
    /// SystemMonitor and AiSettings hold only Default, so each is registered below without action
    /// names.
    /// </summary>
    public static class SystemMonitor
    {
        public const string Default = GroupName + ".SystemMonitor";
    }

    public static class AiSettings
    {
        public const string Default = GroupName + ".AiSettings";
    }

    /// <summary>
    /// CodeGenerator is the only area in this file with an action name, Generate.
    /// </summary>
    public static class CodeGenerator
    {
        public const string Default = GroupName + ".CodeGenerator";
        public const string Generate = Default + ".Generate";
    }
}

public class MonitoringPermissionDefinitionProvider : RenraTiaPermissionDefinitionProviderBase
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = GetGroup(context);
        // Single-name calls for the two areas that have no actions.
        AddWithChildren(group, RenraTiaPermissions.SystemMonitor.Default);
        AddWithChildren(group, RenraTiaPermissions.AiSettings.Default);
        AddWithChildren(group, RenraTiaPermissions.CodeGenerator.Default, RenraTiaPermissions.CodeGenerator.Generate);
    }
}
