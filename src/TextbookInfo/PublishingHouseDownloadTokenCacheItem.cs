/*
 * Serializable concrete cache entry that the download token cache stores under each token.
 */
using System;

namespace RenraTia.TextbookInfo;

[Serializable]
public class PublishingHouseDownloadTokenCacheItem : PublishingHouseDownloadTokenCacheItemBase
{
}
