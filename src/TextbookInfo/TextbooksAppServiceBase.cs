/*
 * Serves the administrative textbook operations over the textbook repository, the TextbookManager
 * and the subject and publishing-house repositories. Reads filter and page textbooks with their
 * subject and publisher attached. Create and update reject a missing subject or publisher before
 * calling the manager, and deletes go straight to the repository. The two anonymous downloads need
 * a token from GetDownloadTokenAsync, which lives in the distributed cache for 30 seconds, so a
 * caller must fetch a token and then download within that window. Uploads and file downloads share
 * one blob key: the descriptor id formatted with "N".
 */
using RenraTia.AppFileDescriptors;
using RenraTia.Shared;
using RenraTia.Permissions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using MiniExcelLibs;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.BlobStoring;
using Volo.Abp.Caching;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Authorization;
using RenraTia.TextbookInfo;

namespace RenraTia.TextbookInfo;

/// <summary>
/// Every method needs the Textbooks default permission unless it is marked AllowAnonymous, and the
/// stricter Create, Edit and Delete permissions stack on top of it.
/// </summary>
[RemoteService(IsEnabled = false)]
[Authorize(RenraTiaPermissions.Textbooks.Default)]
public abstract class TextbooksAppServiceBase : RenraTiaAppService
{
    /// <summary>
    /// Keyed by the token string itself, and each entry stores that same string, so one lookup
    /// finds the entry and also allows the equality check.
    /// </summary>
    protected IDistributedCache<TextbookDownloadTokenCacheItem, string> _downloadTokenCache;
    protected ITextbookRepository _textbookRepository;
    protected TextbookManager _textbookManager;
    
    protected IRepository<RenraTia.AppFileDescriptors.AppFileDescriptor, Guid> _appFileDescriptorRepository;
    /// <summary>
    /// Blob names are AppFileDescriptor ids formatted with "N" (32 hex digits, no dashes), written
    /// by UploadFileAsync and read by GetFileAsync.
    /// </summary>
    protected IBlobContainer<TextbookFileContainer> _blobContainer;
    protected IRepository<Subject, int> _subjectRepository;
    protected IRepository<PublishingHouse, int> _publishingHouseRepository;

    public TextbooksAppServiceBase(ITextbookRepository textbookRepository, TextbookManager textbookManager, IDistributedCache<TextbookDownloadTokenCacheItem, string> downloadTokenCache, IRepository<RenraTia.AppFileDescriptors.AppFileDescriptor, Guid> appFileDescriptorRepository, IBlobContainer<TextbookFileContainer> blobContainer, IRepository<Subject, int> subjectRepository, IRepository<PublishingHouse, int> publishingHouseRepository)
    {
        _downloadTokenCache = downloadTokenCache;
        _textbookRepository = textbookRepository;
        _textbookManager = textbookManager;
        _subjectRepository = subjectRepository;
        _publishingHouseRepository = publishingHouseRepository;
        _appFileDescriptorRepository = appFileDescriptorRepository;
        _blobContainer = blobContainer;
    }

    public virtual async Task<PagedResultDto<TextbookWithNavigationPropertiesDto>> GetListAsync(GetTextbooksInput input)
    {
        // The count gets the same filter arguments as the page query but no sorting or paging, so
        // TotalCount covers all matches. For example, 45 matches with MaxResultCount 10 gives
        // TotalCount 45 and 10 items.
        var totalCount = await _textbookRepository.GetCountAsync(input.FilterText, input.Name, input.ShortName, input.Description, input.Published, input.StageIdMin, input.StageIdMax, input.StandardYearMin, input.StandardYearMax, input.SubjectId, input.PublishingHouseId);
        var items = await _textbookRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.Name, input.ShortName, input.Description, input.Published, input.StageIdMin, input.StageIdMax, input.StandardYearMin, input.StandardYearMax, input.SubjectId, input.PublishingHouseId, input.Sorting, input.MaxResultCount, input.SkipCount);

        return new PagedResultDto<TextbookWithNavigationPropertiesDto>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<TextbookWithNavigationProperties>, List<TextbookWithNavigationPropertiesDto>>(items)
        };
    }

    public virtual async Task<TextbookWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(int id)
    {
        return ObjectMapper.Map<TextbookWithNavigationProperties, TextbookWithNavigationPropertiesDto>
            (await _textbookRepository.GetWithNavigationPropertiesAsync(id));
    }

    public virtual async Task<TextbookDto> GetAsync(int id)
    {
        return ObjectMapper.Map<Textbook, TextbookDto>(await _textbookRepository.GetAsync(id));
    }

    public virtual async Task<PagedResultDto<LookupDto<int>>> GetSubjectLookupAsync(LookupRequestDto input)
    {
        // The Title filter is added only when Filter holds non-whitespace text. When it is added,
        // subjects with a null Title are left out. A blank filter returns every subject.
        var query = (await _subjectRepository.GetQueryableAsync()).WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
            x =>x.Title != null && x.Title.Contains(input.Filter));

        // The page is cut from the filtered query, while the count below runs on the same query
        // without paging, so TotalCount reports every match and not just this page.
        var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<Subject>();
        var totalCount = await AsyncExecuter.CountAsync(query);

        return new PagedResultDto<LookupDto<int>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<Subject>, List<LookupDto<int>>>(lookupData)
        };
    }

    public virtual async Task<PagedResultDto<LookupDto<int>>> GetPublishingHouseLookupAsync(LookupRequestDto input)
    {
        // Same pattern as the subject lookup, matched on Name instead of Title: no filter for
        // blank input, and null names are left out when filtering.
        var query = (await _publishingHouseRepository.GetQueryableAsync()).WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
            x =>x.Name != null && x.Name.Contains(input.Filter));

        var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<PublishingHouse>();
        var totalCount = await AsyncExecuter.CountAsync(query);

        return new PagedResultDto<LookupDto<int>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<PublishingHouse>, List<LookupDto<int>>>(lookupData)
        };
    }

    [Authorize(RenraTiaPermissions.Textbooks.Delete)]
    public virtual async Task DeleteAsync(int id)
    {
        await _textbookRepository.DeleteAsync(id);
    }

    [Authorize(RenraTiaPermissions.Textbooks.Create)]
    public virtual async Task<TextbookDto> CreateAsync(TextbookCreateDto input)
    {

        // An id equal to its type's default counts as not supplied. It is rejected with a
        // localized required-field message before any repository or manager work.
        if (input.SubjectId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["Subject"]]);
        }

        if (input.PublishingHouseId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["PublishingHouse"]]);
        }

        // Arguments are positional and must follow the manager's parameter order. Several of them
        // share types, so a swap would still compile.
        var textbook = await _textbookManager.CreateAsync(
        input.SubjectId, input.PublishingHouseId, input.Name, input.ShortName, input.Sort, input.Published, input.StageId, input.Description, input.CoverId, input.ActualId, input.StandardYear
        );

        return ObjectMapper.Map<Textbook, TextbookDto>(textbook);
    }

    [Authorize(RenraTiaPermissions.Textbooks.Edit)]
    public virtual async Task<TextbookDto> UpdateAsync(int id, TextbookUpdateDto input)
    {

        if (input.SubjectId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["Subject"]]);
        }

        if (input.PublishingHouseId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["PublishingHouse"]]);
        }

        // The ConcurrencyStamp the client received with the entity is passed along with the id and
        // fields, in the manager's parameter order.
        var textbook = await _textbookManager.UpdateAsync(
            id,
            input.SubjectId, input.PublishingHouseId, input.Name, input.ShortName, input.Sort, input.Published, input.StageId, input.Description, input.CoverId, input.ActualId, input.StandardYear, input.ConcurrencyStamp
        );

        return ObjectMapper.Map<Textbook, TextbookDto>(textbook);
    }

    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(TextbookExcelDownloadDto input)
    {
        // A null result means the token was never issued or its 30 seconds have passed. The entry
        // is not removed here, so a token can be reused until it expires.
        var downloadToken = await _downloadTokenCache.GetAsync(input.DownloadToken);
        if (downloadToken == null || input.DownloadToken != downloadToken.Token)
        {
            // Raised as an authorization failure, because this anonymous method relies on the
            // token instead of a permission.
            throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
        }

        // No sorting, MaxResultCount or SkipCount are passed, so the export takes every row
        // matching the filters rather than one page.
        var items = await _textbookRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.Name, input.ShortName, input.Description, input.Published, input.StageIdMin, input.StageIdMax, input.StandardYearMin, input.StandardYearMax, input.SubjectId, input.PublishingHouseId);

        var memoryStream = new MemoryStream();
        // The anonymous type's property names become the sheet's column headers. A missing subject
        // or publisher leaves an empty cell instead of throwing.
        await memoryStream.SaveAsAsync(items.Select(item => new
        {
            Name = item.Textbook.Name, ShortName = item.Textbook.ShortName, Description = item.Textbook.Description, Sort = item.Textbook.Sort, CoverId = item.Textbook.CoverId, Published = item.Textbook.Published, ActualId = item.Textbook.ActualId, StageId = item.Textbook.StageId, StandardYear = item.Textbook.StandardYear,
            Subject = item.Subject?.Title, 
            PublishingHouse = item.PublishingHouse?.Name
        }));
        // The stream must be rewound after writing. Otherwise the response starts reading at the
        // end and the file arrives empty.
        memoryStream.Seek(0, SeekOrigin.Begin);

        return new RemoteStreamContent(memoryStream, "Textbooks.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

     
    [Authorize(RenraTiaPermissions.Textbooks.Delete)]
    public virtual async Task DeleteByIdsAsync(List<int> textbookIds)
    {
        // The whole id list goes to the repository in one call, and the Delete permission is
        // checked once for the batch.
        await _textbookRepository.DeleteManyAsync(textbookIds);
    }

    [Authorize(RenraTiaPermissions.Textbooks.Delete)]
    public virtual async Task DeleteAllAsync(GetTextbooksInput input)
    {
        // Uses the same filter arguments as GetListAsync, without sorting or paging, so it reaches
        // every row the list would count, not only the page a user sees.
        await _textbookRepository.DeleteAllAsync(input.FilterText, input.Name, input.ShortName, input.Description, input.Published, input.StageIdMin, input.StageIdMax, input.StandardYearMin, input.StandardYearMax, input.SubjectId, input.PublishingHouseId);
    }

    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetFileAsync(GetFileInput input)
    {
        // Same token check as the Excel export. Any number of files can be fetched with one token
        // while it lives.
        var downloadToken = await _downloadTokenCache.GetAsync(input.DownloadToken);
        if (downloadToken == null || input.DownloadToken != downloadToken.Token)
        {
            throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
        }

        // The descriptor supplies the blob key, the download name and the MIME type. An unknown
        // FileId fails here, before storage is touched.
        var fileDescriptor = await _appFileDescriptorRepository.GetAsync(input.FileId);
        return new RemoteStreamContent(
            await _blobContainer.GetAsync(fileDescriptor.Id.ToString("N")), 
            fileDescriptor.Name, 
            fileDescriptor.MimeType
        );
    }

    public virtual async Task<AppFileDescriptorDto> UploadFileAsync(IRemoteStreamContent input)
    {
        // The id is generated first so the descriptor, the fallback name (e.g. "upload-" plus 32
        // hex digits) and the blob key all share it.
        var fileId = GuidGenerator.Create();
        // A missing file name or content type gets a fallback, so the descriptor always has a
        // usable name and MIME type for GetFileAsync.
        var fileDescriptor = await _appFileDescriptorRepository.InsertAsync(new AppFileDescriptor(
                fileId,
                input.FileName ?? $"upload-{fileId:N}",
                input.ContentType ?? "application/octet-stream", null, 0, null, null
            ));

        // Stored under the same "N"-formatted id that GetFileAsync reads, so the descriptor and
        // the blob must keep matching ids.
        await _blobContainer.SaveAsync(fileDescriptor.Id.ToString("N"), input.GetStream());

        return ObjectMapper.Map<AppFileDescriptor, AppFileDescriptorDto>(fileDescriptor);
    }

    public virtual async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        // A fresh GUID in "N" format is both the cache key and the stored value, which is what the
        // download methods compare.
        var token = Guid.NewGuid().ToString("N");
        // The absolute expiry counts from this call: a token made now is found for 30 seconds,
        // then the downloads treat it as invalid.
        await _downloadTokenCache.SetAsync(
            token,
            new TextbookDownloadTokenCacheItem
            {
                Token = token
            },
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
