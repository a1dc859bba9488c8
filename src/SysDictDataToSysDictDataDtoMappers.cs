/*
 * Converts a dictionary-data record into its transfer object; Mapperly generates both partial Map
 * bodies by matching member names.
 */
using RenraTia.BasicConfiguration;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;

namespace RenraTia;

[Mapper]
public partial class SysDictDataToSysDictDataDtoMappers : MapperBase<SysDictData, SysDictDataDto>
{
    public override partial SysDictDataDto Map(SysDictData source);

    public override partial void Map(SysDictData source, SysDictDataDto destination);
}
