/*
 * Converts a dictionary-data record into its spreadsheet export row; Mapperly generates both Map
 * bodies by matching member names.
 */
using RenraTia.BasicConfiguration;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;

namespace RenraTia;

[Mapper]
public partial class SysDictDataToSysDictDataExcelDtoMappers : MapperBase<SysDictData, SysDictDataExcelDto>
{
    public override partial SysDictDataExcelDto Map(SysDictData source);

    public override partial void Map(SysDictData source, SysDictDataExcelDto destination);
}
