/*
 * Decides whether the current user may view or edit a field, using the enabled FieldSecurityRule
 * rows. Both public checks share one evaluation. It filters the rules by entity, field and the
 * user's roles, then requires the chosen flag on every match. Enabled rules are read from the
 * repository once per evaluator instance and reused for later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Security;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Json;
using Volo.Abp.Users;

namespace RenraTia.Security;

/// <summary>
/// 字段级数据保护默认判定器。
/// 规则 = (实体, 字段, 角色)；命中当前用户任一角色的全部已启用规则均允许时才允许；
/// “未配置规则”或“没有命中的规则”均等价于允许（默认开放）。
/// </summary>
public class FieldSecurityEvaluator : IFieldSecurityEvaluator, ITransientDependency
{
    private readonly IRepository<FieldSecurityRule, Guid> _repository;
    private readonly ICurrentUser _currentUser;
    /// <summary>
    /// Stays null until the first check, then holds the enabled rules for the rest of the
    /// instance's life, so rules saved afterwards are not seen by this instance.
    /// </summary>
    private List<FieldSecurityRule>? _rules;

    public FieldSecurityEvaluator(IRepository<FieldSecurityRule, Guid> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<bool> CanViewAsync(string entity, string field)
    {
        return await EvaluateAsync(entity, field, x => x.AllowView);
    }

    public async Task<bool> CanEditAsync(string entity, string field)
    {
        return await EvaluateAsync(entity, field, x => x.AllowEdit);
    }

    /// <summary>
    /// 命中当前用户任一角色的已启用规则须全部满足 selector，才视为满足。
    /// 无匹配规则（含无规则、用户无角色）时视为允许 — 需要显式配置后才生效。
    /// </summary>
    private async Task<bool> EvaluateAsync(string entity, string field, System.Func<FieldSecurityRule, bool> selector)
    {
        var rules = await GetRulesAsync();
        if (rules.Count == 0)
        {
            return true;
        }

        var roles = _currentUser.Roles;
        if (roles == null || roles.Length == 0)
        {
            return true;
        }

        // All returns true when nothing matches, so a role with no rule for this field is allowed.
        // For example, roles teacher and auditor with rules teacher AllowView=true and auditor
        // AllowView=false give false for view.
        return rules.Where(x => string.Equals(x.EntityName, entity, System.StringComparison.OrdinalIgnoreCase)
                                && string.Equals(x.FieldName, field, System.StringComparison.OrdinalIgnoreCase)
                                && roles.Any(r => string.Equals(r, x.RoleName, System.StringComparison.OrdinalIgnoreCase)))
            .All(selector);
    }

    private async Task<List<FieldSecurityRule>> GetRulesAsync()
    {
        return _rules ??= await _repository.GetListAsync(x => x.IsEnabled);
    }
}
