/*
 * A dictionary data row (sys_dict_data) of one dictionary type, with its label, value and sort
 * order; status "0" means enabled. SysDictDataWithNavigationProperties pairs it with its type.
 */
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.BasicConfiguration;

/// <summary>
/// Entity of one dictionary data row under a dictionary type, plus a pair type for reads. A row
/// keeps both the numeric SysDictTypeId and a dictType string. The constructor copies each argument
/// straight into its member. Setters are public, so SysDictDataManager.UpdateAsync overwrites them
/// in place.
/// </summary>
public class SysDictData : FullAuditedAggregateRoot<int>
{
    public virtual int SysDictTypeId { get; set; }
    public virtual int? ParentId { get; set; }
    public virtual int dictSort { get; set; }
    public virtual string? dictLabel { get; set; }
    public virtual string? dictValue { get; set; }
    public virtual string? dictType { get; set; }
    public virtual string? cssClass { get; set; }
    public virtual string? listClass { get; set; }
    public virtual string? isDefault { get; set; }
    public virtual string? status { get; set; }
    public virtual string? remark { get; set; }
    public virtual string? langKey { get; set; }

    /// <summary>
    /// Lets the ORM build instances when it loads rows; domain code uses the public constructor.
    /// </summary>
    protected SysDictData()
    {
    }

    public SysDictData(int sysDictTypeId, int? parentId, int dictSort, string? dictLabel, string? dictValue, string? dictType,
        string? cssClass, string? listClass, string? isDefault, string? status, string? remark, string? langKey)
    {
        SysDictTypeId = sysDictTypeId;
        ParentId = parentId;
        // The this. prefix is needed because the parameters share the lower-case property names;
        // without it, each line would assign the parameter to itself and leave the property unset.
        this.dictSort = dictSort;
        this.dictLabel = dictLabel;
        this.dictValue = dictValue;
        this.dictType = dictType;
        this.cssClass = cssClass;
        this.listClass = listClass;
        this.isDefault = isDefault;
        this.status = status;
        this.remark = remark;
        this.langKey = langKey;
    }
}

public class SysDictDataWithNavigationProperties
{
    public SysDictData SysDictData { get; set; } = null!;
    /// <summary>
    /// Nullable, so readers must allow a pair whose type was not loaded.
    /// </summary>
    public SysDictType? SysDictType { get; set; }
}
