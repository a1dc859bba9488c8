/*
 * Maps a stored volume to the DTO that screens and APIs return, copying members with matching
 * names.
 */
using RenraTia.TextbookInfo;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;
namespace RenraTia
{
    [Mapper]
    public partial class VolumeToVolumeDtoMappers : MapperBase<TextbookInfo.Volume, TextbookInfo.VolumeDto>
    {
        public override partial TextbookInfo.VolumeDto Map(TextbookInfo.Volume source);

        /// <summary>
        /// Writes into an existing VolumeDto instead of creating a new one.
        /// </summary>
        public override partial void Map(TextbookInfo.Volume source, TextbookInfo.VolumeDto destination);
    }
}
