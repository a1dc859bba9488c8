/*
 * Extends the textbook listing by taking one page from the base service, then running grouped
 * queries over volumes and units for only the textbook ids on that page, and merging the counts
 * and a fallback cover volume into each DTO. The cover endpoint follows the chain from textbook to
 * file descriptor to blob, and returns null at the first missing link instead of throwing.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Caching;
using Volo.Abp.Content;
using Volo.Abp.BlobStoring;
using RenraTia.Permissions;
using RenraTia.AppFileDescriptors;
using System.Threading.Tasks;

namespace RenraTia.TextbookInfo;



public class TextbooksAppService : TextbooksAppServiceBase, ITextbooksAppService
{
    public TextbooksAppService(
        ITextbookRepository textbookRepository,
        TextbookManager textbookManager,
        IDistributedCache<TextbookDownloadTokenCacheItem, string> downloadTokenCache,
        IRepository<AppFileDescriptor, Guid> appFileDescriptorRepository,
        IBlobContainer<TextbookFileContainer> blobContainer,
        IRepository<Subject, int> subjectRepository,
        IRepository<PublishingHouse, int> publishingHouseRepository)
        : base(textbookRepository, textbookManager, downloadTokenCache, appFileDescriptorRepository, blobContainer, subjectRepository, publishingHouseRepository)
    {
    }

    public override async Task<PagedResultDto<TextbookWithNavigationPropertiesDto>> GetListAsync(GetTextbooksInput input)
    {
        var result = await base.GetListAsync(input);

        var textbookIds = result.Items.Select(x => x.Textbook.Id).ToList();
        // An empty page returns before any query runs, so no Contains filter with an empty id list
        // is sent.
        if (textbookIds.Count == 0) return result;

        var volumeRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<Volume, int>>();
        var unitRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<Unit, int>>();

        // 1. 查询每个教材的分册数量
        var volumeQueryable = await volumeRepository.GetQueryableAsync();
        // Grouping and counting run in the database, and a textbook with no volumes produces no
        // row at all.
        var volumeCountList = await AsyncExecuter.ToListAsync(
            volumeQueryable
                .GroupBy(x => x.TextbookId)
                .Where(g => textbookIds.Contains(g.Key))
                .Select(g => new { TextbookId = g.Key, Count = g.Count() })
        );
        var volumeCountDict = volumeCountList.ToDictionary(x => x.TextbookId, x => x.Count);

        // 2. 查询每个教材的单元数量
        var unitQueryable = await unitRepository.GetQueryableAsync();
        var unitCountList = await AsyncExecuter.ToListAsync(
            unitQueryable
                .GroupBy(x => x.TextbookId)
                .Where(g => textbookIds.Contains(g.Key))
                .Select(g => new { TextbookId = g.Key, Count = g.Count() })
        );
        var unitCountDict = unitCountList.ToDictionary(x => x.TextbookId, x => x.Count);

        // 3. 查询每个教材下有封面的最小Sort对应的分册ID
        var coverQueryable = volumeQueryable
            .Where(x => textbookIds.Contains(x.TextbookId) && x.CoverId != Guid.Empty);
        // Only the candidate volumes are loaded. The choice is made in memory: covered volumes (Id
        // 12, Sort 2), (Id 9, Sort 1) and (Id 5, Sort 1) give Id 5, because Sort 1 ties and the
        // lower Id wins.
        var coverVolumeList = await AsyncExecuter.ToListAsync(
            coverQueryable
                .Select(x => new { x.TextbookId, x.Id, x.Sort, x.CoverId })
        );
        // 按TextbookId分组，先按Sort升序，再按Id升序
        var coverVolumeDict = coverVolumeList
            .GroupBy(x => x.TextbookId)
            .ToDictionary(
                g => g.Key,
                g => (int?)g.OrderBy(x => x.Sort).ThenBy(x => x.Id).First().Id
            );

        // 填充DTO
        foreach (var dto in result.Items)
        {
            var textbookId = dto.Textbook.Id;
            // GetOrDefault yields 0 for ids missing from the dictionary, so a textbook without
            // volumes or units shows 0.
            dto.VolumeCount = volumeCountDict.GetOrDefault(textbookId);
            dto.UnitCount = unitCountDict.GetOrDefault(textbookId);
            // CoverVolumeId is set only when the textbook has no cover of its own. If no volume
            // has a cover either, GetOrDefault gives null.
            if (dto.Textbook.CoverId == null || dto.Textbook.CoverId == Guid.Empty)
            {
                dto.CoverVolumeId = coverVolumeDict.GetOrDefault(textbookId);
            }
        }

        return result;
    }

    /// <summary>
    /// 获取教材封面图片
    /// </summary>
    public virtual async Task<IRemoteStreamContent> GetCoverImageAsync(int id)
    {
        var textbook = await _textbookRepository.FindAsync(id);
        // A missing textbook, a null CoverId or an empty Guid all yield null.
        if (textbook?.CoverId == null || textbook.CoverId == Guid.Empty) return null;

        var descriptor = await _appFileDescriptorRepository.FindAsync(textbook.CoverId.Value);
        if (descriptor == null) return null;

        // The blob name is the descriptor Id in "N" format, which is 32 hex digits without
        // hyphens.
        var stream = await _blobContainer.GetOrNullAsync(descriptor.Id.ToString("N"));
        if (stream == null) return null;

        // The stream is returned with the stored file name and MIME type so the client receives it
        // as a download.
        return new RemoteStreamContent(stream, descriptor.Name, descriptor.MimeType);
    }
}
