/*
 * Implements paged listing, single fetch, create, update, delete and spreadsheet export of
 * publishing houses. Listing, export and bulk delete all pass the same filter values to the
 * repository, so a filter that shows a set of rows selects the same rows for export or deletion.
 * Export takes two calls. GetDownloadTokenAsync, which needs the class-level permission, stores a
 * random token in the distributed cache for 30 seconds. GetListAsExcelFileAsync, which anonymous
 * callers can reach, serves the file only while that token is still cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using RenraTia.TextbookInfo;
using RenraTia.Shared;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Content;
using MiniExcelLibs;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.TextbookInfo;

/// <summary>
/// Remote exposure is turned off here, and every call needs the base publishing-house permission.
/// The create, edit and delete methods each add their own narrower permission.
/// </summary>
[RemoteService(IsEnabled = false)]
[Authorize("RenraTia.PublishingHouses")]
public abstract class PublishingHousesAppServiceBase : RenraTiaAppService
{
    protected IDistributedCache<PublishingHouseDownloadTokenCacheItem, string> _downloadTokenCache;
    protected IPublishingHouseRepository _publishingHouseRepository;
    protected PublishingHouseManager _publishingHouseManager;

    public PublishingHousesAppServiceBase(IPublishingHouseRepository publishingHouseRepository, PublishingHouseManager publishingHouseManager, IDistributedCache<PublishingHouseDownloadTokenCacheItem, string> downloadTokenCache)
    {
        _downloadTokenCache = downloadTokenCache;
        _publishingHouseRepository = publishingHouseRepository;
        _publishingHouseManager = publishingHouseManager;
    }

    public virtual async Task<PagedResultDto<PublishingHouseDto>> GetListAsync(GetPublishingHousesInput input)
    {
        // Count and page use the same filters, so TotalCount covers all matching rows while Items
        // holds only the requested page.
        var totalCount = await _publishingHouseRepository.GetCountAsync(input.FilterText, input.Name, input.Description, input.SortMin, input.SortMax);
        var items = await _publishingHouseRepository.GetListAsync(input.FilterText, input.Name, input.Description, input.SortMin, input.SortMax, input.Sorting, input.MaxResultCount, input.SkipCount);

        return new PagedResultDto<PublishingHouseDto>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<PublishingHouse>, List<PublishingHouseDto>>(items)
        };
    }

    public virtual async Task<PublishingHouseDto> GetAsync(int id)
    {
        return ObjectMapper.Map<PublishingHouse, PublishingHouseDto>(await _publishingHouseRepository.GetAsync(id));
    }

    [Authorize("RenraTia.PublishingHouses.Delete")]
    public virtual async Task DeleteAsync(int id)
    {
        await _publishingHouseRepository.DeleteAsync(id);
    }

    [Authorize("RenraTia.PublishingHouses.Create")]
    public virtual async Task<PublishingHouseDto> CreateAsync(PublishingHouseCreateDto input)
    {
        var publishingHouse = await _publishingHouseManager.CreateAsync(input.Name, input.Sort, input.Description);

        return ObjectMapper.Map<PublishingHouse, PublishingHouseDto>(publishingHouse);
    }

    [Authorize("RenraTia.PublishingHouses.Edit")]
    public virtual async Task<PublishingHouseDto> UpdateAsync(int id, PublishingHouseUpdateDto input)
    {
        // The client's ConcurrencyStamp is passed to the manager together with the new values.
        var publishingHouse = await _publishingHouseManager.UpdateAsync(id, input.Name, input.Sort, input.Description, input.ConcurrencyStamp);

        return ObjectMapper.Map<PublishingHouse, PublishingHouseDto>(publishingHouse);
    }

    /// <summary>
    /// AllowAnonymous lifts the class permission, so the cached token from GetDownloadTokenAsync is
    /// what admits the caller.
    /// </summary>
    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(PublishingHouseExcelDownloadDto input)
    {
        var downloadToken = await _downloadTokenCache.GetAsync(input.DownloadToken);
        // A missing entry means the token was never issued or its 30 seconds have passed, and in
        // either case the request is refused.
        if (downloadToken == null || input.DownloadToken != downloadToken.Token)
        {
            throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
        }

        // Null sorting, int.MaxValue and a skip of 0 ask for every matching row in one page.
        var items = await _publishingHouseRepository.GetListAsync(input.FilterText, input.Name, input.Description, input.SortMin, input.SortMax, null, int.MaxValue, 0);

        var memoryStream = new MemoryStream();
        await memoryStream.SaveAsAsync(ObjectMapper.Map<List<PublishingHouse>, List<PublishingHouseExcelDto>>(items));
        // Writing leaves the stream position at the end. Rewinding lets the response read the
        // spreadsheet from its first byte instead of sending nothing.
        memoryStream.Seek(0, SeekOrigin.Begin);

        return new RemoteStreamContent(memoryStream, "PublishingHouses.xlsx", contentType: "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    [Authorize("RenraTia.PublishingHouses.Delete")]
    public virtual async Task DeleteByIdsAsync(List<int> publishinghouseIds)
    {
        await _publishingHouseRepository.DeleteManyAsync(publishinghouseIds);
    }

    [Authorize("RenraTia.PublishingHouses.Delete")]
    public virtual async Task DeleteAllAsync(GetPublishingHousesInput input)
    {
        await _publishingHouseRepository.DeleteAllAsync(input.FilterText, input.Name, input.Description, input.SortMin, input.SortMax);
    }

    public virtual async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        // Format N gives 32 hex digits with no hyphens, and this string serves as both the cache
        // key and the stored value.
        var token = Guid.NewGuid().ToString("N");

        await _downloadTokenCache.SetAsync(
            token,
            new PublishingHouseDownloadTokenCacheItem { Token = token },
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
