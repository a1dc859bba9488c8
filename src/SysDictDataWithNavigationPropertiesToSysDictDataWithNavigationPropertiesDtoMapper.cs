/*
 * Converts a dictionary-data record together with its loaded related entities into one transfer
 * object, with Mapperly generating the member copying.
 */
using RenraTia.BasicConfiguration;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;

namespace RenraTia;

[Mapper]
public partial class SysDictDataWithNavigationPropertiesToSysDictDataWithNavigationPropertiesDtoMapper : MapperBase<SysDictDataWithNavigationProperties, SysDictDataWithNavigationPropertiesDto>
{
    public override partial SysDictDataWithNavigationPropertiesDto Map(SysDictDataWithNavigationProperties source);

    /// <summary>
    /// This overload fills an existing destination in place instead of creating a new one.
    /// </summary>
    public override partial void Map(SysDictDataWithNavigationProperties source, SysDictDataWithNavigationPropertiesDto destination);
}
