/*
 * Declares the blob container named "textbook-file" and a serializable cache item that holds a
 * textbook download token string.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.BlobStoring;

namespace RenraTia.TextbookInfo;

[BlobContainerName("textbook-file")]
public class TextbookFileContainer
{
}

public abstract class TextbookDownloadTokenCacheItemBase
{
    public string Token { get; set; } = null!;
}

[Serializable]
public class TextbookDownloadTokenCacheItem: TextbookDownloadTokenCacheItemBase
{
}
