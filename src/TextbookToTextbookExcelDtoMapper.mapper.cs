/*
 * Converts a textbook into a spreadsheet export row, and Mapperly writes the copying code.
 */
using RenraTia.TextbookInfo;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;

namespace RenraTia;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class TextbookToTextbookExcelDtoMappers : MapperBase<Textbook, TextbookExcelDto> 
{
    public override partial TextbookExcelDto Map(Textbook source);

    /// <summary>
    /// Copies onto an export row that the caller already holds.
    /// </summary>
    public override partial void Map(Textbook source, TextbookExcelDto destination);
}
