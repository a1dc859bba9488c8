/*
 * Extends the publishing-house service with a lookup that pages houses whose name contains a
 * filter text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading.Tasks;
using RenraTia.Shared;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using RenraTia.TextbookInfo;

namespace RenraTia.TextbookInfo;

/// <summary>
/// Concrete service implementing IPublishingHousesAppService; listing, editing and export all come
/// from the base class.
/// </summary>
public class PublishingHousesAppService : PublishingHousesAppServiceBase, IPublishingHousesAppService
{
    public PublishingHousesAppService(IPublishingHouseRepository publishingHouseRepository, PublishingHouseManager publishingHouseManager, IDistributedCache<PublishingHouseDownloadTokenCacheItem, string> downloadTokenCache)
        : base(publishingHouseRepository, publishingHouseManager, downloadTokenCache)
    {
    }

    /// <summary>
    /// 获取出版社下拉选择列表
    /// </summary>
    public virtual async Task<PagedResultDto<LookupDto<int>>> GetPublishingHouseLookupAsync(LookupRequestDto input)
    {
        // A blank or whitespace filter adds no condition, so every house is returned. Otherwise,
        // houses without a name are excluded.
        var query = (await _publishingHouseRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                x => x.Name != null && x.Name.Contains(input.Filter!));

        var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<PublishingHouse>();
        // TotalCount counts the filtered query before paging, so it reports all matches rather
        // than only this page's items.
        return new PagedResultDto<LookupDto<int>>
        {
            TotalCount = await AsyncExecuter.CountAsync(query),
            Items = ObjectMapper.Map<List<PublishingHouse>, List<LookupDto<int>>>(lookupData)
        };
    }
}
