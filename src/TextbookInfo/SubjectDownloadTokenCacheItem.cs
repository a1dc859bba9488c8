/*
 * Serializable concrete cache entry for subject download tokens that adds no members.
 */
using System;

namespace RenraTia.TextbookInfo;

[Serializable]
public class SubjectDownloadTokenCacheItem : SubjectDownloadTokenCacheItemBase
{
}
