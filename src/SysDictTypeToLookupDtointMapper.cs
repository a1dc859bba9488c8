/*
 * Turns a dictionary type into an integer-keyed lookup entry whose display text is the type's
 * dictType value.
 */
using RenraTia.BasicConfiguration;
using RenraTia.Shared;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;

namespace RenraTia;

[Mapper]
public partial class SysDictTypeToLookupDtointMapper : MapperBase<SysDictType, LookupDto<int>>
{
    public override partial LookupDto<int> Map(SysDictType source);

    public override partial void Map(SysDictType source, LookupDto<int> destination);

    /// <summary>
    /// Runs after the generated member copy, so this assignment replaces any DisplayName that copy
    /// produced; a null dictType leaves DisplayName null.
    /// </summary>
    public override void AfterMap(SysDictType source, LookupDto<int> destination)
    {
        destination.DisplayName = source.dictType;
    }
}
