/*
 * Turns a publisher record into a spreadsheet export row through generated member copying.
 */
using RenraTia.TextbookInfo;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;

namespace RenraTia;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class PublishingHouseToPublishingHouseExcelDtoMappers : MapperBase<PublishingHouse, PublishingHouseExcelDto> 
{
    /// <summary>
    /// Mapperly reports any export property that has no matching source member when it generates
    /// this body.
    /// </summary>
    public override partial PublishingHouseExcelDto Map(PublishingHouse source);

    public override partial void Map(PublishingHouse source, PublishingHouseExcelDto destination);
}
