/*
 * Turns a publishing house into an int-keyed pick-list entry; Mapperly copies members with
 * matching names, and AfterMap fills in the shown label.
 */
using RenraTia.Shared;
using RenraTia.TextbookInfo;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;
namespace RenraTia
{
    [Mapper]
    public partial class PublishingHouseToLookupDtointMapper : MapperBase<TextbookInfo.PublishingHouse, LookupDto<int>>// Define only public methods here
    {
        public override partial LookupDto<int> Map(TextbookInfo.PublishingHouse source);

        public override partial void Map(TextbookInfo.PublishingHouse source, LookupDto<int> destination);

        /// <summary>
        /// When mapping goes through ABP's object mapper, this runs after Map, so DisplayName ends
        /// up as the publisher's Name.
        /// </summary>
        public override void AfterMap(PublishingHouse source, LookupDto<int> destination)
        {
            destination.DisplayName = source.Name;
        }
    }
}
