/*
 * Turns a textbook into an int-keyed lookup entry. Mapperly copies same-named properties, then
 * AfterMap sets the label.
 */
using RenraTia.Shared;
using RenraTia.TextbookInfo;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;

namespace RenraTia;

[Mapper]
public partial class TextbookToLookupDtointMapper : MapperBase<Textbook, LookupDto<int>>
{
    public override partial LookupDto<int> Map(Textbook source);

    public override partial void Map(Textbook source, LookupDto<int> destination);

    public override void AfterMap(Textbook source, LookupDto<int> destination)
    {
        destination.DisplayName = source.Name;
    }
}
