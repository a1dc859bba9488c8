/*
 * Copies a school subject into its screen data object through code that Mapperly generates.
 */
using RenraTia.TextbookInfo;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;

namespace RenraTia;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class SubjectToSubjectDtoMappers : MapperBase<Subject, SubjectDto> 
{
    public override partial SubjectDto Map(Subject source);

    /// <summary>
    /// Overwrites the mapped members of the given destination in place.
    /// </summary>
    public override partial void Map(Subject source, SubjectDto destination);
}
