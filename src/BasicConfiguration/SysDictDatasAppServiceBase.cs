/*
 * Staff-facing CRUD and spreadsheet export for dictionary data entries, each tied to a dictionary
 * type. Listing, counting, export and filtered bulk delete all pass the same filter fields to the
 * repository, so one filter selects the same rows in each. Create and update reject a missing type
 * id, then hand the work to SysDictDataManager; update also passes the ConcurrencyStamp through.
 * Export takes two steps: an authorized caller gets a random token that is cached for 30 seconds.
 * The anonymous export endpoint then accepts the request only while that token is cached, and
 * writes the filtered rows to an in-memory xlsx.
 */
namespace RenraTia.BasicConfiguration;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using MiniExcelLibs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using RenraTia.Shared;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Content;
using MiniExcelLibs.OpenXml;
using RenraTia.BasicConfiguration;
using Volo.Abp.Domain.Repositories;

/// <summary>
/// The class is abstract and not exposed as a remote service itself. Its class-level policy covers
/// every method unless a method overrides it, as export does with AllowAnonymous.
/// </summary>
[RemoteService(IsEnabled = false)]
[Authorize("RenraTia.SysDictDatas")]
public abstract class SysDictDatasAppServiceBase : RenraTiaAppService
{
    /// <summary>
    /// Keyed by the token string itself. Each entry holds that same token.
    /// </summary>
    protected IDistributedCache<SysDictDataDownloadTokenCacheItem, string> _downloadTokenCache;
    protected ISysDictDataRepository _sysDictDataRepository;
    protected SysDictDataManager _sysDictDataManager;
    protected IRepository<SysDictType, int> _sysDictTypeRepository;
    public SysDictDatasAppServiceBase(ISysDictDataRepository sysDictDataRepository, SysDictDataManager sysDictDataManager, IDistributedCache<SysDictDataDownloadTokenCacheItem, string> downloadTokenCache, IRepository<SysDictType, int> sysDictTypeRepository)
    {
        _downloadTokenCache = downloadTokenCache;
        _sysDictDataRepository = sysDictDataRepository;
        _sysDictDataManager = sysDictDataManager;
        _sysDictTypeRepository = sysDictTypeRepository;
    }

    public virtual async Task<PagedResultDto<SysDictDataWithNavigationPropertiesDto>> GetListAsync(GetSysDictDatasInput input)
    {
        // The count gets the filters but no sorting or paging, so TotalCount covers all matching
        // rows.
        var totalCount = await _sysDictDataRepository.GetCountAsync(input.FilterText, input.ParentIdMin, input.ParentIdMax, input.dictSortMin, input.dictSortMax, input.dictLabel, input.dictValue, input.dictType, input.cssClass, input.listClass, input.isDefault, input.status, input.remark, input.langKey, input.SysDictTypeId);
        var items = await _sysDictDataRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.ParentIdMin, input.ParentIdMax, input.dictSortMin, input.dictSortMax, input.dictLabel, input.dictValue, input.dictType, input.cssClass, input.listClass, input.isDefault, input.status, input.remark, input.langKey, input.SysDictTypeId, input.Sorting, input.MaxResultCount, input.SkipCount);

        return new PagedResultDto<SysDictDataWithNavigationPropertiesDto>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<SysDictDataWithNavigationProperties>, List<SysDictDataWithNavigationPropertiesDto>>(items)
        };
    }

    public virtual async Task<SysDictDataWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(int id)
    {
        return ObjectMapper.Map<SysDictDataWithNavigationProperties, SysDictDataWithNavigationPropertiesDto>
            (await _sysDictDataRepository.GetWithNavigationPropertiesAsync(id));
    }

    public virtual async Task<SysDictDataDto> GetAsync(int id)
    {
        return ObjectMapper.Map<SysDictData, SysDictDataDto>(await _sysDictDataRepository.GetAsync(id));
    }

    public virtual async Task<PagedResultDto<LookupDto<int>>> GetSysDictTypeLookupAsync(LookupRequestDto input)
    {
        var query = (await _sysDictTypeRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                x => x.dictType != null && x.dictType.Contains(input.Filter));

        // The page is fetched first. The total then comes from the same filtered query without
        // paging. The filter is a substring match on dictType, and types with a null dictType are
        // excluded.
        var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<SysDictType>();
        var totalCount = await AsyncExecuter.CountAsync(query);

        return new PagedResultDto<LookupDto<int>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<SysDictType>, List<LookupDto<int>>>(lookupData)
        };
    }

    [Authorize("RenraTia.SysDictDatas.Delete")]
    public virtual async Task DeleteAsync(int id)
    {
        await _sysDictDataRepository.DeleteAsync(id);
    }

    [Authorize("RenraTia.SysDictDatas.Create")]
    public virtual async Task<SysDictDataDto> CreateAsync(SysDictDataCreateDto input)
    {

        // SysDictTypeId is an int, so default is 0, and 0 means no type was chosen.
        if (input.SysDictTypeId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["SysDictType"]]);
        }

        var sysDictData = await _sysDictDataManager.CreateAsync(
        input.SysDictTypeId, input.ParentId, input.dictSort, input.dictLabel, input.dictValue, input.dictType, input.cssClass, input.listClass, input.isDefault, input.status, input.remark, input.langKey
        );

        return ObjectMapper.Map<SysDictData, SysDictDataDto>(sysDictData);
    }

    [Authorize("RenraTia.SysDictDatas.Edit")]
    public virtual async Task<SysDictDataDto> UpdateAsync(int id, SysDictDataUpdateDto input)
    {
        // The same rule as in create: a type id of 0 is rejected before the manager runs.
        if (input.SysDictTypeId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["SysDictType"]]);
        }

        // The ConcurrencyStamp from the client goes to the manager along with the new field
        // values.
        var sysDictData = await _sysDictDataManager.UpdateAsync(
            id,
            input.SysDictTypeId, input.ParentId, input.dictSort, input.dictLabel, input.dictValue, input.dictType, input.cssClass, input.listClass, input.isDefault, input.status, input.remark, input.langKey, input.ConcurrencyStamp
        );
        return ObjectMapper.Map<SysDictData, SysDictDataDto>(sysDictData);
    }

    /// <summary>
    /// AllowAnonymous overrides the class-level policy, so the cached download token is the only
    /// gate on this endpoint.
    /// </summary>
    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(SysDictDataExcelDownloadDto input)
    {
        var downloadToken = await _downloadTokenCache.GetAsync(input.DownloadToken);
        // Rejects both a missing cache entry and one whose stored token differs. The entry is not
        // removed here, so the token stays usable until it expires.
        if (downloadToken == null || input.DownloadToken != downloadToken.Token)
        {
            throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
        }

        // No sorting, count or skip arguments are passed, so the export holds every row that
        // matches the filters.
        var rows = await _sysDictDataRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.ParentIdMin, input.ParentIdMax, input.dictSortMin, input.dictSortMax, input.dictLabel, input.dictValue, input.dictType, input.cssClass, input.listClass, input.isDefault, input.status, input.remark, input.langKey, input.SysDictTypeId);
        // The anonymous type sets the spreadsheet columns and their order. The type column shows
        // the type's dictType text, or null when the entry has no type.
        var items = rows.Select(item => new
        {
            item.SysDictData.ParentId,
            item.SysDictData.dictSort,
            item.SysDictData.dictLabel,
            item.SysDictData.dictValue,
            item.SysDictData.dictType,
            item.SysDictData.cssClass,
            item.SysDictData.listClass,
            item.SysDictData.isDefault,
            item.SysDictData.status,
            item.SysDictData.remark,
            item.SysDictData.langKey,

            SysDictType = item.SysDictType?.dictType
        });
        // The stream is not disposed here, because RemoteStreamContent reads from it after this
        // method returns.
        var memoryStream = new MemoryStream();
        await memoryStream.SaveAsAsync(items);
        // Rewinds after writing, so the response is read from the first byte and not from the end.
        memoryStream.Seek(0, SeekOrigin.Begin);

        return new RemoteStreamContent(memoryStream, "SysDictDatas.xlsx", contentType: "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    [Authorize("RenraTia.SysDictDatas.Delete")]
    public virtual async Task DeleteByIdsAsync(List<int> sysdictdataIds)
    {
        // Deletes exactly the given ids in one repository call.
        await _sysDictDataRepository.DeleteManyAsync(sysdictdataIds);
    }

    [Authorize("RenraTia.SysDictDatas.Delete")]
    public virtual async Task DeleteAllAsync(GetSysDictDatasInput input)
    {
        // Deletes every row matching the filters, not just one page of them.
        await _sysDictDataRepository.DeleteAllAsync(input.FilterText, input.ParentIdMin, input.ParentIdMax, input.dictSortMin, input.dictSortMax, input.dictLabel, input.dictValue, input.dictType, input.cssClass, input.listClass, input.isDefault, input.status, input.remark, input.langKey, input.SysDictTypeId);
    }

    public virtual async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        // The "N" format gives 32 hex digits without hyphens, and the same string serves as cache
        // key and token.
        var token = Guid.NewGuid().ToString("N");

        // The expiry is absolute: the client has 30 seconds from this call to request the export,
        // however often the token is read.
        await _downloadTokenCache.SetAsync(
            token,
            new SysDictDataDownloadTokenCacheItem { Token = token },
            new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30)
            });

        return new DownloadTokenResultDto
        {
            Token = token
        };
    }
}
