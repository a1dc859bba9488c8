/*
 * Turns a volume into an int-keyed lookup entry. Mapperly copies same-named properties, then
 * AfterMap sets the label.
 */
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;
using RenraTia.Shared;
using RenraTia.TextbookInfo;

namespace RenraTia;

[Mapper]
public partial class VolumeToLookupDtointMapper : MapperBase<Volume, LookupDto<int>>
{
    public override partial LookupDto<int> Map(Volume source);

    public override partial void Map(Volume source, LookupDto<int> destination);

    public override void AfterMap(Volume source, LookupDto<int> destination)
    {
        // ABP runs AfterMap after Map, so ShortName replaces any DisplayName copied by name.
        destination.DisplayName = source.ShortName;
    }
}
