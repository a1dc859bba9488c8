/*
 * A dictionary type (table sys_dict_type in the original schema): a code (dictType) that groups
 * dictionary data rows; status "0" means enabled.
 */
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.BasicConfiguration;

public class SysDictType : FullAuditedAggregateRoot<int>
{
    public virtual int? ParentId { get; set; }
    public virtual string? dictName { get; set; }
    public virtual string? dictType { get; set; }
    public virtual string? status { get; set; }
    public virtual string? type { get; set; }
    public virtual string? remark { get; set; }
    public virtual string? customSql { get; set; }

    protected SysDictType()
    {
    }

    public SysDictType(int? parentId, string? dictName, string? dictType, string? status, string? type, string? remark, string? customSql)
    {
        ParentId = parentId;
        this.dictName = dictName;
        this.dictType = dictType;
        this.status = status;
        this.type = type;
        this.remark = remark;
        this.customSql = customSql;
    }
}
