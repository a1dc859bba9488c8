/*
 * Copies a publisher record into its screen data object, and Mapperly generates the method bodies
 * at build time.
 */
using RenraTia.TextbookInfo;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;

namespace RenraTia;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class PublishingHouseToPublishingHouseDtoMappers : MapperBase<PublishingHouse, PublishingHouseDto> 
{
    public override partial PublishingHouseDto Map(PublishingHouse source);

    /// <summary>
    /// Fills an existing destination instead of creating a new one.
    /// </summary>
    public override partial void Map(PublishingHouse source, PublishingHouseDto destination);
}
