/*
 * Declares the "volume-file" blob container where uploaded volume files are stored.
 */
using Volo.Abp.BlobStoring;

namespace RenraTia.TextbookInfo;

[BlobContainerName("volume-file")]
public class VolumeFileContainer
{
}
