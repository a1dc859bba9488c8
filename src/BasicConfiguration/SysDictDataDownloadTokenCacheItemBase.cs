/*
 * Holds the token string that the download token cache stores.
 */
using Volo.Abp.Caching;

namespace RenraTia.BasicConfiguration;

public abstract class SysDictDataDownloadTokenCacheItemBase
{
    public string Token { get; set; } = null!;
}
