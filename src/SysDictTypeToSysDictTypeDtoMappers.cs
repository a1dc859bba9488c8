/*
 * Copies a dictionary-type setting into its display DTO. Mapperly pairs properties by name.
 */
using Volo.Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using RenraTia.BasicConfiguration;

namespace RenraTia;

[Mapper]
public partial class SysDictTypeToSysDictTypeDtoMappers : MapperBase<SysDictType, SysDictTypeDto>
{
    public override partial SysDictTypeDto Map(SysDictType source);

    /// <summary>
    /// Fills an existing destination instead of creating one.
    /// </summary>
    public override partial void Map(SysDictType source, SysDictTypeDto destination);
}
