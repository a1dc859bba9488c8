/*
 * Serves listing, lookup, creation, editing, deletion and spreadsheet export of subjects. Queries
 * and deletes go to the subject repository, while creates and updates go through SubjectManager,
 * and the resulting entities are mapped to DTOs. Export takes two calls: GetDownloadTokenAsync
 * stores a random token in the distributed cache for 30 seconds, and GetListAsExcelFileAsync,
 * which skips normal authorization, runs only while that token is still cached. FilterText and
 * Title are passed the same way to count, list, export and bulk delete, so one filter selects the
 * same rows in each.
 */
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Caching;
using RenraTia.TextbookInfo;
using RenraTia.Permissions;
using RenraTia;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Content;
using RenraTia.Shared;
using MiniExcelLibs;

namespace RenraTia.TextbookInfo;

/// <summary>
/// 科目服务实现
/// </summary>
[RemoteService(IsEnabled = false)]
[Authorize(RenraTiaPermissions.Subjects.Default)]
public abstract class SubjectsAppServiceBase : RenraTiaAppService
{
    protected IDistributedCache<SubjectDownloadTokenCacheItem, string> _downloadTokenCache;
    protected ISubjectRepository _subjectRepository;
    protected SubjectManager _subjectManager;

    public SubjectsAppServiceBase(ISubjectRepository subjectRepository, SubjectManager subjectManager, IDistributedCache<SubjectDownloadTokenCacheItem, string> downloadTokenCache)
    {
        _downloadTokenCache = downloadTokenCache;
        _subjectRepository = subjectRepository;
        _subjectManager = subjectManager;
    }

    public virtual async Task<PagedResultDto<SubjectDto>> GetListAsync(GetSubjectsInput input)
    {
        // The count uses the same filters but no paging, so TotalCount covers every match while
        // Items holds only the requested page.
        var totalCount = await _subjectRepository.GetCountAsync(input.FilterText, input.Title);
        var items = await _subjectRepository.GetListAsync(input.FilterText, input.Title, input.Sorting, input.MaxResultCount, input.SkipCount);

        var dtos = new PagedResultDto<SubjectDto>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<Subject>, List<SubjectDto>>(items)
        };
        return dtos;
    }

    public virtual async Task<SubjectDto> GetAsync(int id)
    {
        var subject = await _subjectRepository.GetAsync(id);
        return ObjectMapper.Map<Subject, SubjectDto>(subject);
    }

    [Authorize(RenraTiaPermissions.Subjects.Delete)]
    public virtual async Task DeleteAsync(int id)
    {
        await _subjectRepository.DeleteAsync(id);
    }
       
    [Authorize(RenraTiaPermissions.Subjects.Create)]
    public virtual async Task<SubjectDto> CreateAsync(SubjectCreateDto input)
    {
        var subject = await _subjectManager.CreateAsync(
            input.Title, input.Description
        );
        
        return ObjectMapper.Map<Subject, SubjectDto>(subject);
    }

    [Authorize(RenraTiaPermissions.Subjects.Edit)]
    public virtual async Task<SubjectDto> UpdateAsync(int id, SubjectUpdateDto input)
    {
        // The caller's ConcurrencyStamp is passed to SubjectManager together with the new title
        // and description.
        var subject = await _subjectManager.UpdateAsync(
            id,
            input.Title, input.Description, input.ConcurrencyStamp
        );
        return ObjectMapper.Map<Subject, SubjectDto>(subject);
    }

    /// <summary>
    /// Anonymous access is allowed because the caller presents a token from GetDownloadTokenAsync
    /// instead of a signed-in session, and the token check below decides whether the export runs.
    /// </summary>
    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(SubjectExcelDownloadDto input)
    {
        var downloadToken = await _downloadTokenCache.GetAsync(input.DownloadToken);
        // Rejects a token that is unknown or expired, where the cache returns null, and also a
        // cached item whose stored Token differs from the requested one. The entry is not removed
        // here, so it can be used again until it expires.
        if (downloadToken == null || input.DownloadToken != downloadToken.Token)
        {
            throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
        }

        // The export uses the list filters but no sorting or paging, so every matching subject is
        // written to the file.
        var items = await _subjectRepository.GetListAsync(input.FilterText, input.Title);

        var memoryStream = new MemoryStream();
        await memoryStream.SaveAsAsync(ObjectMapper.Map<List<Subject>, List<SubjectExcelDto>>(items));
        // The stream is rewound after writing so the response is read from the start. Without this
        // the download would be empty.
        memoryStream.Seek(0, SeekOrigin.Begin);

        return new RemoteStreamContent(memoryStream, "Subjects.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    [Authorize(RenraTiaPermissions.Subjects.Delete)]
    public virtual async Task DeleteByIdsAsync(List<int> subjectIds)
    {
        await _subjectRepository.DeleteManyAsync(subjectIds);
    }

    [Authorize(RenraTiaPermissions.Subjects.Delete)]
    public virtual async Task DeleteAllAsync(GetSubjectsInput input)
    {
        // Removes every subject that matches the filters, not only one page.
        await _subjectRepository.DeleteAllAsync(input.FilterText, input.Title);
    }

    public virtual async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        // Format "N" gives 32 hex digits with no hyphens, and this string serves as both the cache
        // key and the token value.
        var token = Guid.NewGuid().ToString("N");

        // The entry expires 30 seconds after it is created, so the export request must follow soon
        // after.
        await _downloadTokenCache.SetAsync(
            token, 
            new SubjectDownloadTokenCacheItem { Token = token },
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
