/*
 * Turns a unit into an int-keyed lookup entry. Mapperly copies same-named properties, then
 * AfterMap sets the label.
 */
using RenraTia.TextbookInfo;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;
using RenraTia.Shared;

namespace RenraTia;

[Mapper]
public partial class UnitToLookupDtointMapper : MapperBase<Unit, LookupDto<int>>
{
    public override partial LookupDto<int> Map(Unit source);

    public override partial void Map(Unit source, LookupDto<int> destination);

    public override void AfterMap(Unit source, LookupDto<int> destination)
    {
        // ABP runs AfterMap after Map, so ShortName replaces any DisplayName copied by name.
        destination.DisplayName = source.ShortName;
    }
}
