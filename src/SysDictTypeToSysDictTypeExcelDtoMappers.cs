/*
 * Copies a dictionary-type setting into its spreadsheet export row. Mapperly pairs properties by
 * name, with no custom steps.
 */
using Volo.Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using RenraTia.BasicConfiguration;

namespace RenraTia;

[Mapper]
public partial class SysDictTypeToSysDictTypeExcelDtoMappers : MapperBase<SysDictType, SysDictTypeExcelDto>
{
    public override partial SysDictTypeExcelDto Map(SysDictType source);

    public override partial void Map(SysDictType source, SysDictTypeExcelDto destination);
}
