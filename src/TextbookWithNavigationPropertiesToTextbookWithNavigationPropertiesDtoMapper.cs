/*
 * Maps a stored textbook, with its subject and publisher attached, to the DTO that screens and
 * APIs return; Riok.Mapperly generates both partial methods by matching member names.
 */
using RenraTia.TextbookInfo;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;
namespace RenraTia
{
    [Mapper]
    public partial class TextbookWithNavigationPropertiesToTextbookWithNavigationPropertiesDtoMapper : MapperBase<TextbookInfo.TextbookWithNavigationProperties, TextbookInfo.TextbookWithNavigationPropertiesDto>
    {
        public override partial TextbookInfo.TextbookWithNavigationPropertiesDto Map(TextbookInfo.TextbookWithNavigationProperties source);

        /// <summary>
        /// Fills a destination the caller already holds, so that object keeps its identity.
        /// </summary>
        public override partial void Map(TextbookInfo.TextbookWithNavigationProperties source, TextbookInfo.TextbookWithNavigationPropertiesDto destination);
    }
}
