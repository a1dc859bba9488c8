/*
 * Flattens a stored volume into a spreadsheet export row, copying members with matching names.
 */
using RenraTia.TextbookInfo;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;
namespace RenraTia
{
    [Mapper]
    public partial class VolumeToVolumeExcelDtoMappers : MapperBase<TextbookInfo.Volume, TextbookInfo.VolumeExcelDto>
    {
        public override partial TextbookInfo.VolumeExcelDto Map(TextbookInfo.Volume source);

        /// <summary>
        /// Fills a row that already exists instead of creating a new one.
        /// </summary>
        public override partial void Map(TextbookInfo.Volume source, TextbookInfo.VolumeExcelDto destination);
    }
}
