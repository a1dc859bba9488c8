/*
 * Provides admin operations over dictionary types: paged listing, lookup by id, create, update,
 * single, bulk and filter-based delete, and spreadsheet export. Reads and deletes go to
 * ISysDictTypeRepository, create and update go through SysDictTypeManager, and results are mapped
 * to DTOs with ObjectMapper. Export is open to anonymous callers, so a caller first calls
 * GetDownloadTokenAsync, which needs the default permission and stores a random token for 30
 * seconds, then passes that token to GetListAsExcelFileAsync before it expires. The base class is
 * abstract and is not exposed as a remote service itself.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using RenraTia.Permissions;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;
using System.IO;
using Volo.Abp.Authorization;
using System.Collections.Generic;
using Volo.Abp.Caching;
using Microsoft.Extensions.Caching.Distributed;
using RenraTia.Shared;
using MiniExcelLibs;

namespace RenraTia.BasicConfiguration
{

    /// <summary>
    /// Cache payload holding the token string, which the export compares with the token the caller
    /// sends.
    /// </summary>
    public abstract class SysDictTypeDownloadTokenCacheItemBase
    {
        public string Token { get; set; } = null!;
    }

    /// <summary>
    /// Concrete value type of the download-token cache, whose key is the token itself.
    /// </summary>
    [Serializable]
    public class SysDictTypeDownloadTokenCacheItem : SysDictTypeDownloadTokenCacheItemBase
    {

    }

    /// <summary>
    /// Every method needs the SysDictTypes default permission unless its own attribute asks for a
    /// stricter one or allows anonymous access.
    /// </summary>
    [Volo.Abp.RemoteService(IsEnabled = false)]
    [Microsoft.AspNetCore.Authorization.Authorize(RenraTiaPermissions.SysDictTypes.Default)]
    public abstract class SysDictTypesAppServiceBase : RenraTiaAppService
    {
        protected IDistributedCache<SysDictTypeDownloadTokenCacheItem, string> _downloadTokenCache;
        protected ISysDictTypeRepository _sysDictTypeRepository;
        protected SysDictTypeManager _sysDictTypeManager;

        public SysDictTypesAppServiceBase(ISysDictTypeRepository sysDictTypeRepository, SysDictTypeManager sysDictTypeManager, IDistributedCache<SysDictTypeDownloadTokenCacheItem, string> downloadTokenCache)
        {
            _downloadTokenCache = downloadTokenCache;
            _sysDictTypeRepository = sysDictTypeRepository;
            _sysDictTypeManager = sysDictTypeManager;

        }

        /// <summary>
        /// Count and page take the same filter arguments so TotalCount describes the whole filtered
        /// set; only the list call adds Sorting, MaxResultCount and SkipCount.
        /// </summary>
        public virtual async Task<PagedResultDto<SysDictTypeDto>> GetListAsync(GetSysDictTypesInput input)
        {
            var totalCount = await _sysDictTypeRepository.GetCountAsync(input.FilterText, input.ParentIdMin, input.ParentIdMax, input.dictName, input.dictType, input.status, input.type, input.remark, input.customSql);
            var items = await _sysDictTypeRepository.GetListAsync(input.FilterText, input.ParentIdMin, input.ParentIdMax, input.dictName, input.dictType, input.status, input.type, input.remark, input.customSql, input.Sorting, input.MaxResultCount, input.SkipCount);

            return new PagedResultDto<SysDictTypeDto>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<SysDictType>, List<SysDictTypeDto>>(items)
            };
        }

        public virtual async Task<SysDictTypeDto> GetAsync(int id)
        {
            return ObjectMapper.Map<SysDictType, SysDictTypeDto>(await _sysDictTypeRepository.GetAsync(id));
        }


        [Microsoft.AspNetCore.Authorization.Authorize(RenraTiaPermissions.SysDictTypes.Delete)]
        public virtual async Task DeleteAsync(int id)
        {
            await _sysDictTypeRepository.DeleteAsync(id);
        }

        [Microsoft.AspNetCore.Authorization.Authorize(RenraTiaPermissions.SysDictTypes.Create)]
        public virtual async Task<SysDictTypeDto> CreateAsync(SysDictTypeCreateDto input)
        {

            // Arguments are positional, so their order must follow the manager's CreateAsync
            // parameters.
            var sysDictType = await _sysDictTypeManager.CreateAsync(
            input.ParentId, input.dictName, input.dictType, input.status, input.type, input.remark, input.customSql
            );

            return ObjectMapper.Map<SysDictType, SysDictTypeDto>(sysDictType);
        }

        [Microsoft.AspNetCore.Authorization.Authorize(RenraTiaPermissions.SysDictTypes.Edit)]
        public virtual async Task<SysDictTypeDto> UpdateAsync(int id, SysDictTypeUpdateDto input)
        {

            // Arguments are positional, with the id first and the input's ConcurrencyStamp last.
            var sysDictType = await _sysDictTypeManager.UpdateAsync(
            id,
            input.ParentId, input.dictName, input.dictType, input.status, input.type, input.remark, input.customSql, input.ConcurrencyStamp
            );

            return ObjectMapper.Map<SysDictType, SysDictTypeDto>(sysDictType);
        }

        /// <summary>
        /// The download token check below takes the place of the class-level permission for this
        /// method.
        /// </summary>
        [Microsoft.AspNetCore.Authorization.AllowAnonymous]
        public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(SysDictTypeExcelDownloadDto input)
        {
            var downloadToken = await _downloadTokenCache.GetAsync(input.DownloadToken);
            // A missing or expired entry, or one whose stored token differs from the token sent,
            // is rejected with an authorization exception.
            if (downloadToken == null || input.DownloadToken != downloadToken.Token)
            {
                throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
            }

            // No sorting or paging arguments are passed, so every row matching the filters is
            // exported.
            var items = await _sysDictTypeRepository.GetListAsync(
             input.FilterText, input.ParentIdMin, input.ParentIdMax, input.dictName, input.dictType, input.status, input.type, input.remark, input.customSql);

            var memoryStream = new MemoryStream();
            await memoryStream.SaveAsAsync(ObjectMapper.Map<List<SysDictType>, List<SysDictTypeExcelDto>>(items));
            // Rewinds after writing so the returned content is read from the first byte; without
            // it the reader would start at the end and get nothing.
            memoryStream.Seek(0, SeekOrigin.Begin);

            return new RemoteStreamContent(memoryStream, "SysDictTypes.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }

        [Microsoft.AspNetCore.Authorization.Authorize(RenraTiaPermissions.SysDictTypes.Delete)]
        public virtual async Task DeleteByIdsAsync(List<int> sysdicttypeIds)
        {
            // Removes all listed ids in one repository call.
            await _sysDictTypeRepository.DeleteManyAsync(sysdicttypeIds);
        }

        [Microsoft.AspNetCore.Authorization.Authorize(RenraTiaPermissions.SysDictTypes.Delete)]
        public virtual async Task DeleteAllAsync(GetSysDictTypesInput input)
        {
            // Takes the same filters as GetListAsync without sorting or paging, so it targets
            // every row that listing with those filters would count.
            await _sysDictTypeRepository.DeleteAllAsync(input.FilterText, input.ParentIdMin, input.ParentIdMax, input.dictName, input.dictType, input.status, input.type, input.remark, input.customSql);
        }

        public virtual async Task<Shared.DownloadTokenResultDto> GetDownloadTokenAsync()
        {
            // Format "N" gives 32 hex digits without hyphens, used both as the cache key and as
            // the stored value.
            var token = Guid.NewGuid().ToString("N");
            // The entry expires 30 seconds after it is set, so the export call must follow within
            // that window.
            await _downloadTokenCache.SetAsync(
                    token,
                    new SysDictTypeDownloadTokenCacheItem { Token = token },
                    new DistributedCacheEntryOptions
                    {
                        AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30)
                    }
                );

            return new Shared.DownloadTokenResultDto
            {
                Token = token
            };
        }
    }
}
