/*
 * Base type holding the token string stored for a publishing-house spreadsheet download.
 */
using System.Diagnostics.CodeAnalysis;

namespace RenraTia.TextbookInfo;

public abstract class PublishingHouseDownloadTokenCacheItemBase
{
    public string Token { get; set; } = null!;
}
