/*
 * Base type for a volume download token cache item that carries only the token string.
 */
namespace RenraTia.TextbookInfo;

public abstract class VolumeDownloadTokenCacheItemBase
{
    public string Token { get; set; }
}
