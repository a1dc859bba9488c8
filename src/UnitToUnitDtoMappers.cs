/*
 * Copies a unit into its screen data object through code that Mapperly generates.
 */
using RenraTia.TextbookInfo;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;

namespace RenraTia;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class UnitToUnitDtoMappers : MapperBase<Unit, UnitDto>
{
    public override partial UnitDto Map(Unit source);

    public override partial void Map(Unit source, UnitDto destination);
}
