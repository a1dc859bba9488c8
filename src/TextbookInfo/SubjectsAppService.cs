/*
 * Concrete subject service that exposes the inherited base behaviour through ISubjectsAppService.
 * It adds no members of its own and only forwards its three dependencies to the base constructor.
 */
using Microsoft.AspNetCore.Authorization;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Dynamic.Core;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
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
public class SubjectsAppService : SubjectsAppServiceBase, ISubjectsAppService
{
    public SubjectsAppService(ISubjectRepository subjectRepository, SubjectManager subjectManager, IDistributedCache<SubjectDownloadTokenCacheItem, string> downloadTokenCache)
        : base(subjectRepository, subjectManager, downloadTokenCache)
    {
    }
}
