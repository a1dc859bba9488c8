/*
 * Serializable cache entry, stored under its own token as the key.
 */
using System;

namespace RenraTia.BasicConfiguration;

[Serializable]
public class SysDictDataDownloadTokenCacheItem : SysDictDataDownloadTokenCacheItemBase
{
}
