/*
 * Converts a school subject into a spreadsheet export row, and the member copying is generated at
 * build time.
 */
using RenraTia.TextbookInfo;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;

namespace RenraTia;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class SubjectToSubjectExcelDtoMappers : MapperBase<Subject, SubjectExcelDto> 
{
    /// <summary>
    /// Creates and returns a new export row.
    /// </summary>
    public override partial SubjectExcelDto Map(Subject source);

    public override partial void Map(Subject source, SubjectExcelDto destination);
}
