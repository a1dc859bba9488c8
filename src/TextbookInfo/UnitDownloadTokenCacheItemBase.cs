/*
 * Base type for a cached download token that holds only the token string.
 */
namespace RenraTia.TextbookInfo;

public abstract class UnitDownloadTokenCacheItemBase
{
    public string Token { get; set; }
}
