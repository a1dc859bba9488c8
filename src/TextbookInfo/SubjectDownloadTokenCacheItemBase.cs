/*
 * Base type holding the token string of a subject download cache entry.
 */
using System.Diagnostics.CodeAnalysis;

namespace RenraTia.TextbookInfo;

public abstract class SubjectDownloadTokenCacheItemBase
{
    public string Token { get; set; } = null!;
}
