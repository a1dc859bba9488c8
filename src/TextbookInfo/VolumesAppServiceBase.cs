/*
 * Serves volume administration: paged and filtered listing, textbook and subject lookups, create,
 * update and delete, Excel export, and file upload and download. List, count, export and bulk
 * delete all pass the same filter fields to IVolumeRepository, while creates and updates go
 * through VolumeManager. The two download methods allow anonymous callers but require a token. A
 * caller must first get that token from GetDownloadTokenAsync, which stores it in the distributed
 * cache for 30 seconds, and use it within that window. Uploads write an AppFileDescriptor row and
 * a blob whose name is the descriptor id in "N" format, and GetFileAsync uses the same name to
 * read the blob back.
 */
using RenraTia.AppFileDescriptors;
using RenraTia.Permissions;
using RenraTia.Shared;
using MiniExcelLibs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Content;
using Volo.Abp.BlobStoring;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Caching;

namespace RenraTia.TextbookInfo;

/// <summary>
/// RemoteService(IsEnabled = false) keeps this abstract base from being exposed on its own. The
/// class-level Authorize sets the default permission for every member, which single methods tighten
/// (Delete, Create, Edit) or lift (AllowAnonymous).
/// </summary>
[RemoteService(IsEnabled = false)]
[Authorize(RenraTiaPermissions.Volumes.Default)]
public abstract class VolumesAppServiceBase : RenraTiaAppService
{
    /// <summary>
    /// Keyed by the token string itself; each entry expires 30 seconds after GetDownloadTokenAsync
    /// writes it.
    /// </summary>
    protected IDistributedCache<VolumeDownloadTokenCacheItem, string> _downloadTokenCache;
    protected IVolumeRepository _volumeRepository;
    protected VolumeManager _volumeManager;
    protected IRepository<AppFileDescriptor, Guid> _appFileDescriptorRepository;
    protected IBlobContainer<VolumeFileContainer> _blobContainer;
    protected IRepository<Textbook, int> _textbookRepository;
    protected IRepository<Subject, int> _subjectRepository;

    public VolumesAppServiceBase(IVolumeRepository volumeRepository, VolumeManager volumeManager, IDistributedCache<VolumeDownloadTokenCacheItem, string> downloadTokenCache
        , IRepository<AppFileDescriptor, Guid> appFileDescriptorRepository
        , IBlobContainer<VolumeFileContainer> blobContainer, IRepository<Textbook, int> textbookRepository, IRepository<Subject, int> subjectRepository)
    {
        _downloadTokenCache = downloadTokenCache;
        _volumeRepository = volumeRepository;
        _volumeManager = volumeManager;
        _textbookRepository = textbookRepository;
        _subjectRepository = subjectRepository;
        _appFileDescriptorRepository = appFileDescriptorRepository;
        _blobContainer = blobContainer;
    }

    public virtual async Task<PagedResultDto<VolumeWithNavigationPropertiesDto>> GetListAsync(GetVolumesInput input)
    {
        // The count takes the same filters as the page query but no sorting or paging, so
        // TotalCount is the number of all matching volumes, not the size of this page.
        var totalCount = await _volumeRepository.GetCountAsync(input.FilterText, input.Name, input.ShortName, input.Description, input.Published, input.GradeNoMin, input.GradeNoMax, input.TermNoMin, input.TermNoMax, input.TextbookId, input.SubjectId);
        var items = await _volumeRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.Name, input.ShortName, input.Description, input.Published, input.GradeNoMin, input.GradeNoMax, input.TermNoMin, input.TermNoMax, input.TextbookId, input.SubjectId, input.Sorting, input.MaxResultCount, input.SkipCount);

        return new PagedResultDto<VolumeWithNavigationPropertiesDto>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<VolumeWithNavigationProperties>, List<VolumeWithNavigationPropertiesDto>>(items)
        };
    }

    public virtual async Task<VolumeWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(int id)
    {
        return ObjectMapper.Map<VolumeWithNavigationProperties, VolumeWithNavigationPropertiesDto>
            (await _volumeRepository.GetWithNavigationPropertiesAsync(id));
    }

    public virtual async Task<VolumeDto> GetAsync(int id)
    {
        return ObjectMapper.Map<Volume, VolumeDto>(await _volumeRepository.GetAsync(id));
    }

    public virtual async Task<PagedResultDto<LookupDto<int>>> GetTextbookLookupAsync(LookupRequestDto input)
    {
        // The Contains filter applies only when Filter is non-blank; without it every textbook,
        // including those with a null Name, is a candidate.
        var query = (await _textbookRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                x => x.Name != null && x.Name.Contains(input.Filter));

        var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<Textbook>();
        // The count runs on the unpaged query. For example, 35 matches with SkipCount 20 and
        // MaxResultCount 10 return 10 items with TotalCount 35.
        var totalCount = await AsyncExecuter.CountAsync(query);

        return new PagedResultDto<LookupDto<int>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<Textbook>, List<LookupDto<int>>>(lookupData)
        };
    }

    public virtual async Task<PagedResultDto<LookupDto<int>>> GetSubjectLookupAsync(LookupRequestDto input)
    {
        // Same lookup pattern as textbooks, but filtered and mapped on Subject.Title.
        var query = (await _subjectRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                x => x.Title != null && x.Title.Contains(input.Filter));

        var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<Subject>();
        var totalCount = await AsyncExecuter.CountAsync(query);

        return new PagedResultDto<LookupDto<int>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<Subject>, List<LookupDto<int>>>(lookupData)
        };
    }

    [Authorize(RenraTiaPermissions.Volumes.Delete)]
    public virtual async Task DeleteAsync(int id)
    {
        await _volumeRepository.DeleteAsync(id);
    }

    [Authorize(RenraTiaPermissions.Volumes.Create)]
    public virtual async Task<VolumeDto> CreateAsync(VolumeCreateDto input)
    {
        // An int TextbookId of 0 (its default) counts as missing; SubjectId gets no such check
        // here.
        if (input.TextbookId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["Textbook"]]);
        }

        var volume = await _volumeManager.CreateAsync(
        input.TextbookId, input.SubjectId, input.Name, input.ShortName, input.Sort, input.CoverId, input.Published, input.ActualId, input.GradeNo, input.TermNo, input.Description);

        return ObjectMapper.Map<Volume, VolumeDto>(volume);
    }

    [Authorize(RenraTiaPermissions.Volumes.Edit)]
    public virtual async Task<VolumeDto> UpdateAsync(int id, VolumeUpdateDto input)
    {
        if (input.TextbookId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["Textbook"]]);
        }

        // The client's ConcurrencyStamp is passed along with the id and the new field values.
        var volume = await _volumeManager.UpdateAsync(
            id,
            input.TextbookId, input.SubjectId, input.Name, input.ShortName, input.Sort, input.CoverId, input.Published, input.ActualId, input.GradeNo, input.TermNo, input.Description, input.ConcurrencyStamp
        );

        return ObjectMapper.Map<Volume, VolumeDto>(volume);
    }

    /// <summary>
    /// Anonymous access is allowed here, so the token check below is the only gate on this export.
    /// </summary>
    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(VolumeExcelDownloadDto input)
    {
        var downloadToken = await _downloadTokenCache.GetAsync(input.DownloadToken);
        // A null entry means the token was never issued or its 30-second entry has expired. The
        // stored Token must also equal the key that was looked up.
        if (downloadToken == null || input.DownloadToken != downloadToken.Token)
        {
            throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
        }

        // No sorting, MaxResultCount or SkipCount is passed, so the export holds every volume that
        // matches the filters rather than one page.
        var volumes = await _volumeRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.Name, input.ShortName, input.Description, input.Published, input.GradeNoMin, input.GradeNoMax, input.TermNoMin, input.TermNoMax, input.TextbookId, input.SubjectId);
        // Each property of this flat anonymous type becomes one spreadsheet column. The
        // null-conditional reads leave the Textbook or Subject cell empty when that navigation is
        // missing.
        var items = volumes.Select(item => new
        {
            Name = item.Volume.Name,
            ShortName = item.Volume.ShortName,
            Sort = item.Volume.Sort,
            Description = item.Volume.Description,
            CoverId = item.Volume.CoverId,
            Published = item.Volume.Published,
            ActualId = item.Volume.ActualId,
            GradeNo = item.Volume.GradeNo,
            TermNo = item.Volume.TermNo,

            Textbook = item.Textbook?.Name,
            Subject = item.Subject?.Title,
        });

        // The stream is not disposed here, because ownership passes to the returned
        // RemoteStreamContent.
        var memoryStream = new MemoryStream();
        await memoryStream.SaveAsAsync(items);
        // Writing leaves the position at the end, so without rewinding the reader would get no
        // bytes.
        memoryStream.Seek(0, SeekOrigin.Begin);

        return new RemoteStreamContent(memoryStream, "Volumes.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    [Authorize(RenraTiaPermissions.Volumes.Delete)]
    public virtual async Task DeleteByIdsAsync(List<int> volumeIds)
    {
        await _volumeRepository.DeleteManyAsync(volumeIds);
    }

    [Authorize(RenraTiaPermissions.Volumes.Delete)]
    public virtual async Task DeleteAllAsync(GetVolumesInput input)
    {
        // Takes the same filter fields as GetListAsync and deletes the matching set in one call,
        // with no paging.
        await _volumeRepository.DeleteAllAsync(input.FilterText, input.Name, input.ShortName, input.Description, input.Published, input.GradeNoMin, input.GradeNoMax, input.TermNoMin, input.TermNoMax, input.TextbookId, input.SubjectId);
    }

    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetFileAsync(GetFileInput input)
    {
        // Same token check as the Excel export. The token is not removed after use, so it works
        // for repeated downloads until it expires.
        var downloadToken = await _downloadTokenCache.GetAsync(input.DownloadToken);
        if (downloadToken == null || input.DownloadToken != downloadToken.Token)
        {
            throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
        }

        // GetAsync fails for an unknown FileId before any blob is read.
        var fileDescriptor = await _appFileDescriptorRepository.GetAsync(input.FileId);
        // The blob name is the descriptor Guid as 32 hex digits without hyphens, matching the name
        // UploadFileAsync saves under.
        var fileStream = await _blobContainer.GetAsync(fileDescriptor.Id.ToString("N"));

        return new RemoteStreamContent(fileStream, fileDescriptor.Name, fileDescriptor.MimeType);
    }

    public virtual async Task<AppFileDescriptorDto> UploadFileAsync(IRemoteStreamContent input)
    {
        // The id is created first so the descriptor row and the blob share one key.
        var fileId = GuidGenerator.Create();

        // A missing file name becomes "upload-" followed by the id's 32 hex digits, and a missing
        // content type falls back to the generic binary type.
        var fileName = input.FileName ?? $"upload-{fileId:N}"; ;
        var mimeType = input.ContentType ?? "application/octet-stream";
        // The descriptor is inserted before the blob is saved, and the returned entity supplies
        // the id used as the blob name.
        var fileDescriptor = await _appFileDescriptorRepository.InsertAsync(
            new AppFileDescriptor(
                id: fileId,
                name: fileName,
                mimeType: mimeType
            )
        );

        // The blob is saved under the same "N"-format name that GetFileAsync reads.
        await _blobContainer.SaveAsync(fileDescriptor.Id.ToString("N"), input.GetStream());
        return ObjectMapper.Map<AppFileDescriptor, AppFileDescriptorDto>(fileDescriptor);
    }

    public virtual async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        // A random Guid in "N" format serves as both the cache key and the stored Token, which is
        // what the equality check in the download methods compares.
        var token = Guid.NewGuid().ToString("N");
        await _downloadTokenCache.SetAsync(
            token,
            new VolumeDownloadTokenCacheItem { Token = token },
            new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30)
            }
        );

        return new DownloadTokenResultDto
        {
            Token = token
        };
    }
}
