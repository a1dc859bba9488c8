/*
 * Copies a textbook into its screen data object through code that Mapperly generates.
 */
using RenraTia.TextbookInfo;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;

namespace RenraTia;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class TextbookToTextbookDtoMappers : MapperBase<Textbook, TextbookDto> 
{
    /// <summary>
    /// Produces a new destination, while the two-argument overload below fills an existing one.
    /// </summary>
    public override partial TextbookDto Map(Textbook source);

    public override partial void Map(Textbook source, TextbookDto destination);
}
