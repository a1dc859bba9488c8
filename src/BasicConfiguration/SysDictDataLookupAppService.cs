/*
 * Read-only endpoints that return enabled dictionary items, either for one type or for several
 * types keyed by type, passing SysDictLookup's results back unchanged. The class-level Authorize
 * names no policy, so any authenticated user may call them.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;

namespace RenraTia.BasicConfiguration;

/// <summary>
/// Application service implementation of the dictionary lookup.
/// Delegates to <see cref="SysDictLookup"/>.
/// </summary>
[Authorize]
public class SysDictDataLookupAppService : RenraTiaAppService, ISysDictDataLookupAppService
{
    private readonly SysDictLookup _lookup;

    public SysDictDataLookupAppService(SysDictLookup lookup)
    {
        _lookup = lookup;
    }

    public Task<List<SysDictItemDto>> GetEnabledItemsAsync(string dictType) =>
        _lookup.GetEnabledItemsAsync(dictType);

    public Task<Dictionary<string, List<SysDictItemDto>>> GetEnabledItemsBatchAsync(List<string> dictTypes) =>
        _lookup.GetEnabledItemsBatchAsync(dictTypes);
}
