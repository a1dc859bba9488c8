/*
 * Reads the stored field security rules and replaces them all at once on save. GetAsync returns
 * the rules in a stable ordinal order, together with the catalog of protectable fields and the
 * role names that can be assigned. SaveAsync first validates and normalizes the whole input list,
 * and only then deletes every stored rule and inserts the new set. A validation error therefore
 * throws before anything is deleted.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using RenraTia.Security;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace RenraTia.Security;

/// <summary>
/// 字段级数据保护配置服务。
/// 读权限 RenraTia.FieldSecurity；写需 RenraTia.FieldSecurity.Manage。
/// 写采用“全量替换”语义：现状 = 本次 Rules 列表。
/// </summary>
[Authorize("RenraTia.FieldSecurity")]
public class FieldSecurityRuleAppService : RenraTiaAppService, IFieldSecurityRuleAppService
{
    private readonly IRepository<FieldSecurityRule, Guid> _repository;
    private readonly IIdentityRoleRepository _roleRepository;

    public FieldSecurityRuleAppService(IRepository<FieldSecurityRule, Guid> repository, IIdentityRoleRepository roleRepository)
    {
        _repository = repository;
        _roleRepository = roleRepository;
    }

    public async Task<FieldSecurityRulesDto> GetAsync()
    {
        // Reads every rule, disabled ones included, so the editor can show switched-off rows and
        // save them again.
        var rules = await _repository.GetListAsync();
        var roles = await _roleRepository.GetListAsync();
        return new FieldSecurityRulesDto
        {
            Rules = rules
                .OrderBy(x => x.EntityName, System.StringComparer.Ordinal)
                .ThenBy(x => x.FieldName, System.StringComparer.Ordinal)
                .ThenBy(x => x.RoleName, System.StringComparer.Ordinal)
                .Select(x => new FieldSecurityRuleDto
                {
                    Id = x.Id,
                    EntityName = x.EntityName,
                    FieldName = x.FieldName,
                    RoleName = x.RoleName,
                    AllowView = x.AllowView,
                    AllowEdit = x.AllowEdit,
                    IsEnabled = x.IsEnabled,
                    Remark = x.Remark
                })
                .ToList(),
            Fields = FieldSecurityCatalog.All
                .Select(x => new FieldSecurityFieldDto { Entity = x.Entity, Field = x.Field, Enforced = true })
                .ToList(),
            Roles = roles.Select(x => x.Name).OrderBy(x => x, System.StringComparer.Ordinal).ToList()
        };
    }

    [Authorize("RenraTia.FieldSecurity.Manage")]
    public async Task SaveAsync(SaveFieldSecurityRulesDto input)
    {
        // 1) 跳过空项；未知字段（兜底校验）与重复组合直接报错
        var normalized = new System.Collections.Generic.List<FieldSecurityRule>();
        foreach (var rule in input.Rules)
        {
            // Rows missing an entity, field or role are dropped silently rather than rejected, so
            // blank editor rows do not fail the save.
            if (string.IsNullOrWhiteSpace(rule.EntityName)
                || string.IsNullOrWhiteSpace(rule.FieldName)
                || string.IsNullOrWhiteSpace(rule.RoleName))
            {
                continue;
            }

            if (!FieldSecurityCatalog.IsKnown(rule.EntityName.Trim(), rule.FieldName.Trim()))
            {
                throw new Volo.Abp.BusinessException("RenraTia:FieldSecurityUnknownField")
                    .WithData("field", $"{rule.EntityName}.{rule.FieldName}");
            }

            // Duplicates are compared after trimming and ignoring case, the same way the evaluator
            // matches rules. Entity "A" field "b" and entity " a " field "B" with the same role
            // count as one combination and throw.
            if (normalized.Any(x =>
                    string.Equals(x.EntityName, rule.EntityName.Trim(), System.StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.FieldName, rule.FieldName.Trim(), System.StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.RoleName, rule.RoleName.Trim(), System.StringComparison.OrdinalIgnoreCase)))
            {
                throw new Volo.Abp.BusinessException("RenraTia:FieldSecurityDuplicateRule")
                    .WithData("field", $"{rule.EntityName}.{rule.FieldName}")
                    .WithData("role", rule.RoleName);
            }

            // Every row gets a newly generated id, so rule ids are not kept across a save.
            normalized.Add(new FieldSecurityRule(
                GuidGenerator.Create(),
                rule.EntityName.Trim(),
                rule.FieldName.Trim(),
                rule.RoleName.Trim(),
                rule.AllowView,
                rule.AllowEdit,
                rule.IsEnabled,
                rule.Remark));
        }

        // 2) 全量替换
        await _repository.DeleteAsync(x => true, autoSave: true);
        // An empty or all-blank input list still reaches the delete above, so saving no rows
        // clears every rule.
        if (normalized.Count > 0)
        {
            await _repository.InsertManyAsync(normalized, autoSave: true);
        }
    }
}
