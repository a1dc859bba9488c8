/*
 * The concrete, serializable token item kept in the unit download token cache.
 */
using System;

namespace RenraTia.TextbookInfo;

[Serializable]
public class UnitDownloadTokenCacheItem : UnitDownloadTokenCacheItemBase
{
}
