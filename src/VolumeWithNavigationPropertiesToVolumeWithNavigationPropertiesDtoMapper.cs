/*
 * Copies a volume and its attached textbook and subject into one DTO; Mapperly writes both Map
 * bodies by matching member names.
 */
using RenraTia.TextbookInfo;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;

namespace RenraTia;

[Mapper]
public partial class VolumeWithNavigationPropertiesToVolumeWithNavigationPropertiesDtoMapper : MapperBase<VolumeWithNavigationProperties, VolumeWithNavigationPropertiesDto>
{
    public override partial VolumeWithNavigationPropertiesDto Map(VolumeWithNavigationProperties source);

    public override partial void Map(VolumeWithNavigationProperties source, VolumeWithNavigationPropertiesDto destination);
}
