/*
 * Domain services that create and update dictionary types and data; an update carries the
 * caller's concurrency stamp so a stale edit is refused.
 */
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace RenraTia.BasicConfiguration;

/// <summary>
/// Two domain services that build and change dictionary entities and save each change at once with
/// autoSave. Create passes every argument to the entity constructor and inserts the result. Update
/// loads the entity by id and overwrites every field with the arguments, nulls included. It then
/// applies the caller's concurrency stamp when one is given, and saves.
/// </summary>
public class SysDictTypeManager : DomainService
{
    private readonly ISysDictTypeRepository _repository;

    public SysDictTypeManager(ISysDictTypeRepository repository)
    {
        _repository = repository;
    }

    public virtual async Task<SysDictType> CreateAsync(int? parentId, string? dictName, string? dictType, string? status, string? type,
        string? remark, string? customSql)
    {
        var entity = new SysDictType(parentId, dictName, dictType, status, type, remark, customSql);
        // autoSave flushes the insert, so the database-generated int Id is filled in on the
        // returned entity.
        return await _repository.InsertAsync(entity, autoSave: true);
    }

    public virtual async Task<SysDictType> UpdateAsync(int id, int? parentId, string? dictName, string? dictType, string? status,
        string? type, string? remark, string? customSql, string? concurrencyStamp = null)
    {
        // GetAsync throws when no type has this id, so nothing is changed for a missing row.
        var entity = await _repository.GetAsync(id);
        // Every field is overwritten; passing null for one clears it rather than keeping the old
        // value.
        entity.ParentId = parentId;
        entity.dictName = dictName;
        entity.dictType = dictType;
        entity.status = status;
        entity.type = type;
        entity.remark = remark;
        entity.customSql = customSql;
        // A given stamp replaces the loaded one, and ABP compares it with the stored stamp on
        // save, so a stale stamp fails the update. A null stamp keeps the loaded one, which skips
        // that check.
        entity.SetConcurrencyStampIfNotNull(concurrencyStamp);
        return await _repository.UpdateAsync(entity, autoSave: true);
    }
}

public class SysDictDataManager : DomainService
{
    private readonly ISysDictDataRepository _repository;

    public SysDictDataManager(ISysDictDataRepository repository)
    {
        _repository = repository;
    }

    public virtual async Task<SysDictData> CreateAsync(int sysDictTypeId, int? parentId, int dictSort, string? dictLabel, string? dictValue,
        string? dictType, string? cssClass, string? listClass, string? isDefault, string? status, string? remark, string? langKey)
    {
        var entity = new SysDictData(sysDictTypeId, parentId, dictSort, dictLabel, dictValue, dictType, cssClass, listClass, isDefault,
            status, remark, langKey);
        return await _repository.InsertAsync(entity, autoSave: true);
    }

    public virtual async Task<SysDictData> UpdateAsync(int id, int sysDictTypeId, int? parentId, int dictSort, string? dictLabel,
        string? dictValue, string? dictType, string? cssClass, string? listClass, string? isDefault, string? status, string? remark,
        string? langKey, string? concurrencyStamp = null)
    {
        var entity = await _repository.GetAsync(id);
        // The numeric type id can be moved to another type here; the dictType string below is set
        // separately from it.
        entity.SysDictTypeId = sysDictTypeId;
        entity.ParentId = parentId;
        entity.dictSort = dictSort;
        entity.dictLabel = dictLabel;
        entity.dictValue = dictValue;
        entity.dictType = dictType;
        entity.cssClass = cssClass;
        entity.listClass = listClass;
        entity.isDefault = isDefault;
        entity.status = status;
        entity.remark = remark;
        entity.langKey = langKey;
        // Same stamp rule as for types: pass the stamp the caller read to have a stale edit
        // refused, or pass null to skip the check.
        entity.SetConcurrencyStampIfNotNull(concurrencyStamp);
        return await _repository.UpdateAsync(entity, autoSave: true);
    }
}
