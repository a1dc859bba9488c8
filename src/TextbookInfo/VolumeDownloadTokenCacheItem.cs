/*
 * Defines the distributed-cache entry type for download tokens, keyed by the token string.
 */
using System;
using Volo.Abp.Caching;

namespace RenraTia.TextbookInfo;

[Serializable]
public class VolumeDownloadTokenCacheItem : VolumeDownloadTokenCacheItemBase
{
    public VolumeDownloadTokenCacheItem()
    {
    }
}
