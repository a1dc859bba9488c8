/*
 * Marker type that names the unit-file blob container, which holds uploaded unit files and cover
 * images.
 */
using Volo.Abp.BlobStoring;

namespace RenraTia.TextbookInfo;

[BlobContainerName("unit-file")]
public class UnitFileContainer
{
}
