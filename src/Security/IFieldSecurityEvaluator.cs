using System.Threading.Tasks;

namespace RenraTia.Security;

/// <summary>
/// 字段级权限评估：判断调用方能否查看/修改指定实体的指定字段。
/// </summary>
public interface IFieldSecurityEvaluator
{
    /// <summary>
    /// 列表/字典/详情是否允许带出指定字段的值。
    /// </summary>
    /// <param name="entity">业务实体名，用于错误/日志。例如 "CourseTerm"、"OperationLog"、"AuditAccountAggregate"。</param>
    /// <param name="field">字段名。例如 "SensitivityLevel"、"DiffJson"、"Password"。</param>
    Task<bool> CanViewAsync(string entity, string field);

    /// <summary>是否允许修改指定字段的值。</summary>
    Task<bool> CanEditAsync(string entity, string field);
}
