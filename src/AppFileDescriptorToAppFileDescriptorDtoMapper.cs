/*
 * Copies a stored file descriptor into its data object, and Mapperly generates both bodies from
 * matching member names.
 */
using RenraTia.AppFileDescriptors;
using RenraTia.Shared;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;

namespace RenraTia;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class AppFileDescriptorToAppFileDescriptorDtoMapper : MapperBase<AppFileDescriptor, AppFileDescriptorDto>
{
    public override partial AppFileDescriptorDto Map(AppFileDescriptor source);

    /// <summary>
    /// Fills the given destination instead of creating a new one.
    /// </summary>
    public override partial void Map(AppFileDescriptor source, AppFileDescriptorDto destination);
}
