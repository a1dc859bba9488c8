/*
 * Copies a unit and its attached navigation records into one DTO. Mapperly writes both Map bodies,
 * pairing properties by name, with no custom steps.
 */
using RenraTia.TextbookInfo;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;

namespace RenraTia;

[Mapper]
public partial class UnitWithNavigationPropertiesToUnitWithNavigationPropertiesDtoMapper : MapperBase<UnitWithNavigationProperties, UnitWithNavigationPropertiesDto>
{
    public override partial UnitWithNavigationPropertiesDto Map(UnitWithNavigationProperties source);

    public override partial void Map(UnitWithNavigationProperties source, UnitWithNavigationPropertiesDto destination);
}
