/*
 * Lists textbook volumes with a per-volume unit count and serves a volume's cover image. When a
 * publisher is selected, the listing goes through a repository query that takes the publisher
 * filter; otherwise the base listing is used. In both cases the returned page is then filled in
 * with unit counts from a single grouped query. The cover lookup goes from volume to file
 * descriptor to blob and returns null at the first missing link.
 */
using RenraTia.AppFileDescriptors;
using RenraTia.Permissions;
using RenraTia.Storage;
using RenraTia.TextbookInfo;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.BlobStoring;
using Volo.Abp.Caching;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.TextbookInfo;

public class VolumesAppService : VolumesAppServiceBase
{
    public VolumesAppService(
        IVolumeRepository volumeRepository,
        VolumeManager volumeManager,
        IDistributedCache<VolumeDownloadTokenCacheItem, string> downloadTokenCache,
        IRepository<AppFileDescriptor, Guid> appFileDescriptorRepository,
        IBlobContainer<VolumeFileContainer> blobContainer,
        IRepository<Textbook, int> textbookRepository,
        IRepository<Subject, int> subjectRepository)
        : base(volumeRepository, volumeManager, downloadTokenCache, appFileDescriptorRepository, blobContainer, textbookRepository, subjectRepository)
    {

    }

    public override async Task<PagedResultDto<VolumeWithNavigationPropertiesDto>> GetListAsync(GetVolumesInput input)
    {
        // 出版社下钻路径：当下拉选了出版社时按出版社查询。
        PagedResultDto<VolumeWithNavigationPropertiesDto> result;
        // Only the publisher case leaves the base listing, because the base path is not shown
        // passing PublishingHouseId on.
        if (input.PublishingHouseId.HasValue)
            result = await GetListByPublishingHouseAsync(input);
        else
            result = await base.GetListAsync(input);

        // 单次聚合 unit 计数，避免 N+1 查询
        var volumeIds = result.Items.Select(x => x.Volume.Id).ToList();
        // An empty page skips the count query entirely.
        if (volumeIds.Count > 0)
        {
            var unitQuery = await LazyServiceProvider.LazyGetRequiredService<IRepository<Unit, int>>().GetQueryableAsync();
            // Grouping by VolumeId and keeping only this page's ids gives at most one row per
            // volume. For example, ids [3, 7] where only volume 3 has units gives the single row
            // {3, n}.
            var countList = await AsyncExecuter.ToListAsync(unitQuery
                .GroupBy(x => x.VolumeId)
                .Where(g => volumeIds.Contains(g.Key))
                .Select(g => new { VolumeId = g.Key, Count = g.Count() }));
            var countMap = countList.ToDictionary(x => x.VolumeId, x => x.Count);

            foreach (var dto in result.Items)
            {
                // A volume with no units has no row in the map and gets the default 0.
                dto.UnitCount = countMap.GetOrDefault(dto.Volume.Id);
            }
        }

        return result;
    }

    /// <summary>
    /// The page query and the total count get the same filters, including the publisher, so
    /// TotalCount describes the same filtered set the page is drawn from.
    /// </summary>
    protected virtual async Task<PagedResultDto<VolumeWithNavigationPropertiesDto>> GetListByPublishingHouseAsync(GetVolumesInput input)
    {
        var items = await _volumeRepository.GetPagedListWithNavigationPropertiesAsync(
            input.FilterText,
            input.Name,
            input.SubjectId,
            input.TextbookId,
            input.PublishingHouseId,
            input.Sorting,
            input.MaxResultCount,
            input.SkipCount);

        var totalCount = await _volumeRepository.GetPagedCountAsync(
            input.FilterText,
            input.Name,
            input.SubjectId,
            input.TextbookId,
            input.PublishingHouseId);

        var result = new PagedResultDto<VolumeWithNavigationPropertiesDto>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<VolumeWithNavigationProperties>, List<VolumeWithNavigationPropertiesDto>>(items)
        };

        return result;
    }

    public virtual async Task<IRemoteStreamContent?> GetCoverImageAsync(int id)
    {
        var entity = await _volumeRepository.FindAsync(id);
        // A missing volume, or one whose CoverId is the empty Guid, has no cover.
        if (entity == null || entity.CoverId == Guid.Empty)
        {
            return null;
        }

        var descriptor = await _appFileDescriptorRepository.FindAsync(entity.CoverId);
        if (descriptor == null)
        {
            return null;
        }

        // The blob name is the descriptor id in the "N" format: 32 hex digits without hyphens.
        var stream = await _blobContainer.GetOrNullAsync(descriptor.Id.ToString("N"));
        if (stream == null)
        {
            return null;
        }

        // The descriptor's stored name and MIME type become the file name and content type of the
        // returned content.
        return new RemoteStreamContent(stream, descriptor.Name, descriptor.MimeType);
    }
}
