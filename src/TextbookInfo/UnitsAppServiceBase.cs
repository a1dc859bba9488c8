/*
 * Implements the unit application service. It lists and reads units through the unit repository,
 * offers name or title lookups over volumes, textbooks and subjects, creates and updates units
 * after id checks, and handles bulk deletes and downloads. Writes go through UnitManager, and
 * results are mapped to DTOs by ObjectMapper. Downloads take two steps: an authorised caller gets
 * a token that lives in the distributed cache for 30 seconds, then passes it to an anonymous
 * download method. Each stored file is an AppFileDescriptor row plus a blob named by that row's
 * Guid in N format, and upload and download must agree on that key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using RenraTia.AppFileDescriptors;
using RenraTia.Shared;
using System.Threading.Tasks;
using RenraTia.Permissions;
using Microsoft.AspNetCore.Authorization;
using MiniExcelLibs;
using Volo.Abp;
using Volo.Abp.BlobStoring;
using Volo.Abp.Caching;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Http;
using Microsoft.Extensions.Caching.Distributed;

namespace RenraTia.TextbookInfo;

/// <summary>
/// Not exposed as a remote service itself. The class-level Units.Default permission covers every
/// method. Methods with their own Authorize attribute need that permission as well, and
/// AllowAnonymous methods skip the check.
/// </summary>
[RemoteService(IsEnabled = false)]
[Authorize(RenraTiaPermissions.Units.Default)]
public abstract class UnitsAppServiceBase : RenraTiaAppService
{
    /// <summary>
    /// Holds download tokens keyed by the token string itself. GetDownloadTokenAsync writes the
    /// entries, and the two download methods read them.
    /// </summary>
    protected IDistributedCache<UnitDownloadTokenCacheItem, string> _downloadTokenCache;
    protected IUnitRepository _unitRepository;
    protected UnitManager _unitManager;
    protected IRepository<AppFileDescriptor, Guid> _appFileDescriptorRepository;
    /// <summary>
    /// Stores file bytes under the AppFileDescriptor Id formatted as 32 hex digits without hyphens.
    /// </summary>
    protected IBlobContainer<UnitFileContainer> _blobContainer;

    protected IRepository<Volume, int> _volumeRepository;
    protected IRepository<Textbook, int> _textbookRepository;
    protected IRepository<Subject, int> _subjectRepository;

    public UnitsAppServiceBase(IUnitRepository unitRepository, UnitManager unitManager, IDistributedCache<UnitDownloadTokenCacheItem, string> downloadTokenCache, IRepository<AppFileDescriptor, Guid> appFileDescriptorRepository, IBlobContainer<UnitFileContainer> blobContainer, IRepository<Volume, int> volumeRepository, IRepository<Textbook, int> textbookRepository, IRepository<Subject, int> subjectRepository)
    {
        _downloadTokenCache = downloadTokenCache;
        _unitRepository = unitRepository;
        _unitManager = unitManager;
        _volumeRepository = volumeRepository;
        _textbookRepository = textbookRepository;
        _subjectRepository = subjectRepository;
        _appFileDescriptorRepository = appFileDescriptorRepository;
        _blobContainer = blobContainer;
    }

    public async virtual Task<PagedResultDto<UnitWithNavigationPropertiesDto>> GetListAsync(GetUnitsInput input)
    {
        // The count and the page use the same nine filters, so TotalCount covers the whole
        // filtered set. Sorting, MaxResultCount and SkipCount shape only the returned page.
        var totalCount = await _unitRepository.GetCountAsync(input.FilterText, input.Name, input.ShortName, input.Title, input.Description, input.Published, input.VolumeId, input.TextbookId, input.SubjectId);
        var items = await _unitRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.Name, input.ShortName, input.Title, input.Description, input.Published, input.VolumeId, input.TextbookId, input.SubjectId, input.Sorting, input.MaxResultCount, input.SkipCount);

        return new PagedResultDto<UnitWithNavigationPropertiesDto>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<UnitWithNavigationProperties>, List<UnitWithNavigationPropertiesDto>>(items)
        };
    }

    public async virtual Task<UnitWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(int id)
    {
        return ObjectMapper.Map<UnitWithNavigationProperties, UnitWithNavigationPropertiesDto>(await _unitRepository.GetWithNavigationPropertiesAsync(id));

    }

    public async virtual Task<UnitDto> GetAsync(int id)
    {
        return ObjectMapper.Map<Unit, UnitDto>(await _unitRepository.GetAsync(id));
    }

    public async virtual Task<PagedResultDto<LookupDto<int>>> GetVolumeLookupAsync(LookupRequestDto input)
    {
        // The filter applies only when it is not blank, as a substring match on Name. Rows with a
        // null Name drop out only while filtering.
        var query = (await _volumeRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                x => x.Name != null && x.Name.Contains(input.Filter!));

        // The page is read first, then the count runs on the unpaged query. With 25 matches,
        // SkipCount 20 and MaxResultCount 10, five items come back with TotalCount 25.
        var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<Volume>();
        var totalCount = await AsyncExecuter.CountAsync(query);

        return new PagedResultDto<LookupDto<int>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<Volume>, List<LookupDto<int>>>(lookupData)
        };
    }

    public async virtual Task<PagedResultDto<LookupDto<int>>> GetTextbookLookupAsync(LookupRequestDto input)
    {
        // Follows the volume lookup pattern, filtering on the textbook Name.
        var query = (await _textbookRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                x => x.Name != null && x.Name.Contains(input.Filter!));

        var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<Textbook>();
        var totalCount = await AsyncExecuter.CountAsync(query);

        return new PagedResultDto<LookupDto<int>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<Textbook>, List<LookupDto<int>>>(lookupData)
        };
    }

    public async virtual Task<PagedResultDto<LookupDto<int>>> GetSubjectLookupAsync(LookupRequestDto input)
    {
        // Subjects are matched on Title, not Name.
        var query = (await _subjectRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                x => x.Title != null && x.Title.Contains(input.Filter!));

        var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<Subject>();
        var totalCount = await AsyncExecuter.CountAsync(query);

        return new PagedResultDto<LookupDto<int>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<Subject>, List<LookupDto<int>>>(lookupData)
        };
    }

    [Authorize(RenraTiaPermissions.Units.Delete)]
    public async virtual Task DeleteAsync(int id)
    {
        await _unitRepository.DeleteAsync(id);
    }

    [Authorize(RenraTiaPermissions.Units.Create)]
    public async virtual Task<UnitDto> CreateAsync(UnitCreateDto input)
    {

        // Zero is the only value rejected for each required id. The checks run in the order
        // Volume, Textbook, Subject, so only the first missing one is reported.
        if (input.VolumeId == 0)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["Volume"]]);
        }

        if (input.TextbookId == 0)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["Textbook"]]);
        }

        if (input.SubjectId == 0)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["Subject"]]);
        }

        // Building the entity and applying any further rules is left to UnitManager; the returned
        // entity is mapped back to a DTO.
        var unit = await _unitManager.CreateAsync(
            input.VolumeId, input.TextbookId, input.SubjectId, input.Name, input.ShortName, input.Sort, input.CoverId, input.Published, input.ActualId, input.Title, input.Description
        );

        return ObjectMapper.Map<Unit, UnitDto>(unit);
    }

    [Authorize(RenraTiaPermissions.Units.Edit)]
    public async virtual Task<UnitDto> UpdateAsync(int id, UnitUpdateDto input)
    {

        // Uses the same required-id checks as CreateAsync.
        if (input.VolumeId == 0)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["Volume"]]);
        }

        if (input.TextbookId == 0)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["Textbook"]]);
        }

        if (input.SubjectId == 0)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["Subject"]]);
        }

        // The client's ConcurrencyStamp is passed to UnitManager.UpdateAsync together with the new
        // values.
        var unit = await _unitManager.UpdateAsync(
            id,
            input.VolumeId, input.TextbookId, input.SubjectId, input.Name, input.ShortName, input.Sort, input.CoverId, input.Published, input.ActualId, input.Title, input.Description, input.ConcurrencyStamp
        );

        return ObjectMapper.Map<Unit, UnitDto>(unit);
    }

    [AllowAnonymous]
    public async virtual Task<IRemoteStreamContent> GetListAsExcelFileAsync(UnitExcelDownloadDto input)
    {
        // This anonymous endpoint is gated only by the cache: the token must exist as a key, and
        // its stored Token must equal the one sent. Nothing removes the entry here, so a token
        // works for repeated calls until its 30 seconds run out.
        var downloadToken = await _downloadTokenCache.GetAsync(input.DownloadToken);
        if (downloadToken == null || input.DownloadToken != downloadToken.Token)
        {
            throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
        }

        // Uses the same filters as the list but passes no sorting, MaxResultCount or SkipCount
        // arguments.
        var items = await _unitRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.Name, input.ShortName, input.Title, input.Description, input.Published, input.VolumeId, input.TextbookId, input.SubjectId);


        var memoryStream = new MemoryStream();
        // Each row becomes a flat anonymous object, and MiniExcel uses its property names as
        // column headers. A missing Volume, Textbook or Subject gives an empty cell rather than an
        // exception.
        await memoryStream.SaveAsAsync(items.Select(item => new
        {
            Name = item.Unit.Name,
            ShortName = item.Unit.ShortName,
            Title = item.Unit.Title,
            Sort = item.Unit.Sort,
            Description = item.Unit.Description,
            CoverId = item.Unit.CoverId,
            Published = item.Unit.Published,
            ActualId = item.Unit.ActualId,
            Volume = item.Volume?.Name,
            Textbook = item.Textbook?.Name,
            Subject = item.Subject?.Title,
        }));
        // Writing leaves the stream position at the end of the data, so it must be rewound or the
        // response body would be empty.
        memoryStream.Seek(0, SeekOrigin.Begin);

        return new RemoteStreamContent(memoryStream, "Units.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    [Authorize(RenraTiaPermissions.Units.Delete)]
    public async virtual Task DeleteByIdsAsync(List<int> unitIds)
    {
        await _unitRepository.DeleteManyAsync(unitIds);
    }

    [Authorize(RenraTiaPermissions.Units.Delete)]
    public async virtual Task DeleteAllAsync(GetUnitsInput input)
    {
        // Passes the list filters without any sorting or paging arguments.
        await _unitRepository.DeleteAllAsync(input.FilterText, input.Name, input.ShortName, input.Title, input.Description, input.Published, input.VolumeId, input.TextbookId, input.SubjectId);
    }

    [AllowAnonymous]
    public async virtual Task<IRemoteStreamContent> GetFileAsync(GetFileInput input)
    {
        // Uses the same token check as the spreadsheet export.
        var downloadToken = await _downloadTokenCache.GetAsync(input.DownloadToken);
        if (downloadToken == null || input.DownloadToken != downloadToken.Token)
        {
            throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
        }

        // An ABP repository's GetAsync throws when the entity is not found, so an unknown FileId
        // fails before any blob is read.
        var fileDescriptor = await _appFileDescriptorRepository.GetAsync(input.FileId);

        // The blob key is rebuilt from the descriptor Id in the same N format that UploadFileAsync
        // used when saving.
        return new RemoteStreamContent(
            await _blobContainer.GetAsync(fileDescriptor.Id.ToString("N")),
            fileDescriptor.Name,
            fileDescriptor.MimeType
        );
    }

    public async virtual Task<AppFileDescriptorDto> UploadFileAsync(IRemoteStreamContent input)
    {
        // The Id is generated up front so that the fallback file name, the descriptor and the blob
        // key all share it.
        var id = GuidGenerator.Create();
        // A missing FileName becomes upload- followed by the Id, and a missing ContentType becomes
        // application/octet-stream.
        var fileDescriptor = await _appFileDescriptorRepository.InsertAsync(
            new AppFileDescriptor(
                id,
                input.FileName ?? $"upload-{id:N}",
                input.ContentType ?? MimeTypes.Application.OctetStream
            )
        );

        // The descriptor row is inserted before the bytes are saved under its Id.
        await _blobContainer.SaveAsync(fileDescriptor.Id.ToString("N"), input.GetStream());

        return ObjectMapper.Map<AppFileDescriptor, AppFileDescriptorDto>(fileDescriptor);
    }

    public async virtual Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        // The token is a random Guid in 32-hex-digit form. It serves as both the cache key and the
        // stored value, which the download methods compare.
        var token = Guid.NewGuid().ToString("N");

        // Absolute expiry of 30 seconds from now; later reads do not extend it.
        await _downloadTokenCache.SetAsync(
            token,
            new UnitDownloadTokenCacheItem { Token = token },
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
