/*
 * Serves both the staff side and the user side of internal notices, using a notice repository, a
 * per-user read-record repository and the ABP identity, role and organisation-unit stores. Staff
 * methods edit, publish and revoke notices and report audience, read counts and readers. User
 * methods share one targeting filter, BuildTargetingFilterAsync, which decides from the caller's
 * id, role claims and organisation-unit codes which published notices they see. Reading is
 * recorded as one SysNoticeRead row per notice and user, and unread counts and read flags come
 * from comparing notice ids against those rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using RenraTia.Permissions;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace RenraTia.Platform;

/// <summary>
/// 内部通知公告应用服务。
/// 含管理端 CRUD / 发布撤回 + 目标命中逻辑 + 基于 SysNoticeRead 的已读计数。
/// 该 App 同时负责提供「可指向的角色/组织」下拉数据(GetTargetOptionsAsync)。
/// </summary>
[Authorize]
public class NoticesAppService : RenraTiaAppService, INoticesAppService
{
    private readonly IRepository<SysNotice, Guid> _noticeRepository;
    /// <summary>
    /// Holds the read records: a row here means that user has read that notice, and its
    /// CreationTime is used as the read time.
    /// </summary>
    private readonly IRepository<SysNoticeRead, Guid> _readRepository;
    private readonly IIdentityUserRepository _identityUserRepository;
    private readonly IRepository<IdentityRole, Guid> _roleRepository;
    private readonly IRepository<OrganizationUnit, Guid> _ouRepository;

    public NoticesAppService(
        IRepository<SysNotice, Guid> noticeRepository,
        IRepository<SysNoticeRead, Guid> readRepository,
        IIdentityUserRepository identityUserRepository,
        IRepository<IdentityRole, Guid> roleRepository,
        IRepository<OrganizationUnit, Guid> ouRepository)
    {
        _noticeRepository = noticeRepository;
        _readRepository = readRepository;
        _identityUserRepository = identityUserRepository;
        _roleRepository = roleRepository;
        _ouRepository = ouRepository;
    }

    // =======================================================================
    // 管理端 CRUD / 发布
    // =======================================================================

    [Authorize(RenraTiaPermissions.Notices.Default)]
    public virtual async Task<PagedResultDto<NoticeDto>> GetListAsync(GetNoticesInput input)
    {
        // Filters below are combined with AND; a blank FilterText adds no filter at all.
        var query = await _noticeRepository.GetQueryableAsync();

        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var filter = input.FilterText!;
            // Matches the text as a substring of either the title or the content.
            query = query.Where(x => x.Title.Contains(filter) || x.Content.Contains(filter));
        }

        if (input.Type.HasValue)
        {
            query = query.Where(x => x.Type == input.Type.Value);
        }

        if (input.IsPublished.HasValue)
        {
            query = query.Where(x => x.IsPublished == input.IsPublished.Value);
        }

        // Counts after filtering but before paging, so the total covers every matching notice, not
        // just this page.
        var totalCount = await AsyncExecuter.CountAsync(query);
        // Pinned notices come first, then newest created; paging is applied only after this
        // ordering so pages stay stable.
        var notices = await AsyncExecuter.ToListAsync(
            query.OrderByDescending(x => x.IsTop)
                .ThenByDescending(x => x.CreationTime)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount));

        return new PagedResultDto<NoticeDto>(totalCount, notices.Select(ToDto).ToList());
    }

    [Authorize(RenraTiaPermissions.Notices.Default)]
    public virtual async Task<NoticeDto> GetAsync(Guid id)
    {
        var notice = await _noticeRepository.GetAsync(id);
        return ToDto(notice);
    }

    [Authorize(RenraTiaPermissions.Notices.Create)]
    public virtual async Task<NoticeDto> CreateAsync(CreateUpdateNoticeDto input)
    {
        var notice = new SysNotice(
            GuidGenerator.Create(),
            input.Title,
            input.Content,
            input.Type,
            isTop: input.IsTop,
            targetUserId: input.TargetUserId,
            targetType: input.TargetType,
            targetKey: input.TargetKey);

        // Saved immediately, so the returned DTO describes a row already in the store.
        await _noticeRepository.InsertAsync(notice, autoSave: true);
        return ToDto(notice);
    }

    [Authorize(RenraTiaPermissions.Notices.Edit)]
    public virtual async Task<NoticeDto> UpdateAsync(Guid id, CreateUpdateNoticeDto input)
    {
        var notice = await _noticeRepository.GetAsync(id);
        notice.Update(input.Title, input.Content, input.Type, input.IsTop, input.TargetUserId,
            input.TargetType, input.TargetKey);
        await _noticeRepository.UpdateAsync(notice, autoSave: true);
        return ToDto(notice);
    }

    [Authorize(RenraTiaPermissions.Notices.Delete)]
    public virtual async Task DeleteAsync(Guid id)
    {
        await _noticeRepository.DeleteAsync(id);
    }

    [Authorize(RenraTiaPermissions.Notices.Publish)]
    public virtual async Task PublishAsync(Guid id)
    {
        var notice = await _noticeRepository.GetAsync(id);
        // The publish moment is taken from the ABP clock and handed to the entity rather than read
        // from the system time.
        notice.Publish(Clock.Now);
        await _noticeRepository.UpdateAsync(notice, autoSave: true);
    }

    [Authorize(RenraTiaPermissions.Notices.Publish)]
    public virtual async Task RevokeAsync(Guid id)
    {
        var notice = await _noticeRepository.GetAsync(id);
        notice.Revoke();
        await _noticeRepository.UpdateAsync(notice, autoSave: true);
    }

    // =======================================================================
    // 用户侧
    // =======================================================================

    public virtual async Task<PagedResultDto<NoticeDto>> GetMyAsync(GetMyNoticesInput input)
    {
        var userId = CurrentUser.Id;
        // An anonymous caller has no id to target or read against, so an empty page is returned
        // instead of an error.
        if (userId is null)
        {
            return new PagedResultDto<NoticeDto>(0, new List<NoticeDto>());
        }

        // Only published notices that pass the caller's targeting rules are listed.
        var query = (await _noticeRepository.GetQueryableAsync())
            .Where(x => x.IsPublished)
            .Where(await BuildTargetingFilterAsync(userId.Value));

        // Loads the ids of every notice this user has read into memory; the list is reused both
        // for the unread filter and for each item's IsRead flag.
        var readIds = await AsyncExecuter.ToListAsync((await _readRepository.GetQueryableAsync())
            .Where(x => x.UserId == userId)
            .Select(x => x.NoticeId));

        if (input.OnlyUnread)
        {
            // With OnlyUnread, notices whose id is in the read list are dropped before counting
            // and paging, so the total reflects unread notices only.
            query = query.Where(x => !readIds.Contains(x.Id));
        }

        var totalCount = await AsyncExecuter.CountAsync(query);
        var notices = await AsyncExecuter.ToListAsync(
            query.OrderByDescending(x => x.IsTop)
                .ThenByDescending(x => x.PublishTime)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount));

        return new PagedResultDto<NoticeDto>(totalCount,
            notices.Select(x =>
            {
                var dto = ToDto(x);
                // A notice is read exactly when a read row exists for it and this user.
                dto.IsRead = readIds.Contains(x.Id);
                return dto;
            }).ToList());
    }

    public virtual async Task MarkReadAsync(Guid id)
    {
        var userId = CurrentUser.Id;
        if (userId is null)
        {
            return;
        }

        // Inserts only when no row exists for this notice and user, so repeated calls leave a
        // single row and read counts stay one per user.
        var exists = await _readRepository.AnyAsync(x => x.NoticeId == id && x.UserId == userId.Value);
        if (exists)
        {
            return;
        }

        await _readRepository.InsertAsync(new SysNoticeRead(GuidGenerator.Create(), id, userId.Value), autoSave: true);
    }

    public virtual async Task<int> GetUnreadCountAsync()
    {
        var userId = CurrentUser.Id;
        if (userId is null)
        {
            return 0;
        }

        var query = (await _noticeRepository.GetQueryableAsync())
            .Where(x => x.IsPublished)
            .Where(await BuildTargetingFilterAsync(userId.Value));

        // Kept as a query rather than a list, so the NOT IN test below runs inside the count query
        // in the store.
        var readIds = (await _readRepository.GetQueryableAsync())
            .Where(x => x.UserId == userId)
            .Select(x => x.NoticeId);

        return await AsyncExecuter.CountAsync(query.Where(x => !readIds.Contains(x.Id)));
    }

    // =======================================================================
    // 管理端扩展:阅读统计 / 阅读名单 / 目标选项
    // =======================================================================

    [Authorize(RenraTiaPermissions.Notices.Default)]
    public virtual async Task<NoticeStatsDto> GetStatsAsync(Guid id)
    {
        // Loaded first so that an unknown id fails here, and because its targeting drives the
        // audience count.
        var notice = await _noticeRepository.GetAsync(id);

        var readQuery = (await _readRepository.GetQueryableAsync())
            .Where(x => x.NoticeId == id);
        var readCount = await AsyncExecuter.CountAsync(readQuery);
        // Casting to DateTime? makes a notice with no readers yield null instead of a default
        // date.
        var lastRead = await AsyncExecuter.FirstOrDefaultAsync(readQuery
            .OrderByDescending(x => x.CreationTime)
            .Select(x => (DateTime?)x.CreationTime));

        var audienceCount = await CountAudienceAsync(notice);

        return new NoticeStatsDto
        {
            AudienceCount = audienceCount,
            ReadCount = readCount,
            ReadRate = audienceCount > 0 ? Math.Round((double)readCount / audienceCount, 4) : 0,
            LastReadTime = lastRead
        };
    }

    [Authorize(RenraTiaPermissions.Notices.Default)]
    public virtual async Task<PagedResultDto<NoticeReaderDto>> GetReadersAsync(Guid id, PagedResultRequestDto input)
    {
        // Readers are paged newest read first.
        var query = (await _readRepository.GetQueryableAsync())
            .Where(x => x.NoticeId == id);

        var totalCount = await AsyncExecuter.CountAsync(query);
        var rows = await AsyncExecuter.ToListAsync(
            query.OrderByDescending(x => x.CreationTime)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount));

        // 批量解析 UserId → 用户名/姓名
        var userIds = rows.Select(x => x.UserId).Distinct().ToList();
        // Maps user id to user name and display name, filled with one batched lookup for the whole
        // page.
        var userMap = new Dictionary<Guid, (string UserName, string DisplayName)>();
        if (userIds.Count > 0)
        {
            var users = await _identityUserRepository.GetListByIdsAsync(userIds);
            foreach (var u in users)
            {
                // The display name joins Name and Surname, for example "Li" and "Wei" give "Li
                // Wei"; when both are empty or blank the user name is used instead.
                var display = string.IsNullOrWhiteSpace((u.Name + u.Surname).Trim()) ? u.UserName : (u.Name + " " + u.Surname).Trim();
                userMap[u.Id] = (u.UserName, display);
            }
        }

        var items = rows.Select(x =>
        {
            var hasUser = userMap.TryGetValue(x.UserId, out var u);
            return new NoticeReaderDto
            {
                Id = x.Id,
                UserId = x.UserId,
                UserName = hasUser ? u.UserName : x.UserId.ToString("N")[..8],
                DisplayText = hasUser ? u.DisplayName : null,
                ReadTime = x.CreationTime
            };
        }).ToList();

        return new PagedResultDto<NoticeReaderDto>(totalCount, items);
    }

    [Authorize(RenraTiaPermissions.Notices.Default)]
    public virtual async Task<NoticeTargetOptionsDto> GetTargetOptionsAsync()
    {
        var roleQueryable = await _roleRepository.GetQueryableAsync();
        // Role names are what a Role notice stores in TargetKey, so they are offered sorted by
        // name.
        var roleNames = await AsyncExecuter.ToListAsync(roleQueryable.OrderBy(r => r.Name).Select(r => r.Name));

        var ouQueryable = await _ouRepository.GetQueryableAsync();
        // Organisation units are offered by Code, the value an OrgUnit notice stores in TargetKey,
        // sorted by that code.
        var ous = await AsyncExecuter.ToListAsync(
            ouQueryable.OrderBy(u => u.Code)
                .Select(u => new { u.Id, u.Code, u.DisplayName }));

        return new NoticeTargetOptionsDto
        {
            RoleNames = roleNames,
            OrganizationUnits = ous.Select(u => new NoticeTargetUnitDto
            {
                Id = u.Id,
                Code = u.Code,
                DisplayName = u.DisplayName
            }).ToList()
        };
    }

    // =======================================================================
    // 目标命中 / 受众计算
    // =======================================================================

    private async Task<Expression<Func<SysNotice, bool>>> BuildTargetingFilterAsync(Guid userId)
    {
        // Roles come from the current user's claims, not from the role store; a missing list is
        // treated as no roles.
        var roleNames = (CurrentUser.Roles ?? Array.Empty<string>()).ToList();
        // 直接从仓储取我的组织单元 Code(不引入 IOrganizationUnitAppService,避免强耦合)
        var ouCodes = await GetMyOrganizationUnitCodesAsync(userId);

        // All with no TargetUserId reaches everyone; All or User with a TargetUserId reaches only
        // that user; Role and OrgUnit match TargetKey exactly against the caller's role names or
        // unit codes. A notice aimed at one unit code therefore reaches only users whose own unit
        // has that exact code.
        return x => x.IsPublished &&
            ((x.TargetType == NoticeTargetType.All && x.TargetUserId == null)
             || ((x.TargetType == NoticeTargetType.All || x.TargetType == NoticeTargetType.User) && x.TargetUserId == userId)
             || (x.TargetType == NoticeTargetType.Role && x.TargetKey != null && roleNames.Contains(x.TargetKey))
             || (x.TargetType == NoticeTargetType.OrgUnit && x.TargetKey != null && ouCodes.Contains(x.TargetKey)));
    }

    private async Task<List<string>> GetMyOrganizationUnitCodesAsync(Guid userId)
    {
        var userOus = await _identityUserRepository.GetOrganizationUnitsAsync(userId);
        // Blank codes are dropped so they can never match a TargetKey.
        return userOus.Select(u => u.Code).Where(c => !c.IsNullOrWhiteSpace()).ToList();
    }

    /// <summary>
    /// 计算通知的受众人数(统计近似口径):
    /// All→全员;User→1;Role→该角色下用户数;OrgUnit→该组织单元下用户数。
    /// </summary>
    private async Task<long> CountAudienceAsync(SysNotice notice)
    {
        // Audience is counted with the same targeting idea as the filter, but from the role and
        // unit stores rather than the caller's claims.
        switch (notice.TargetType)
        {
            case NoticeTargetType.User:
                // A User notice with no TargetUserId has no audience, so the read rate for it is
                // 0.
                return notice.TargetUserId.HasValue ? 1 : 0;

            case NoticeTargetType.Role:
            {
                var roleQueryable = await _roleRepository.GetQueryableAsync();
                // An unknown role name gives an audience of 0 rather than an error.
                var role = await AsyncExecuter.FirstOrDefaultAsync(
                    roleQueryable.Where(r => r.Name == notice.TargetKey));
                if (role is null)
                {
                    return 0;
                }
                // Only the number of ids is used; users in the role are counted once each.
                var userIds = await _identityUserRepository.GetUserIdListByRoleIdAsync(role.Id);
                return userIds.Count;
            }

            case NoticeTargetType.OrgUnit:
            {
                var ouQueryable = await _ouRepository.GetQueryableAsync();
                var ou = await AsyncExecuter.FirstOrDefaultAsync(
                    ouQueryable.Where(u => u.Code == notice.TargetKey));
                if (ou is null)
                {
                    return 0;
                }
                // Only users placed directly in this unit are counted, matching the exact-code
                // test in the filter.
                var users = await _identityUserRepository.GetUsersInOrganizationUnitAsync(ou.Id);
                return users.Count;
            }

            default:
            {
                // All:优先用 UserId 指定;否则全员
                if (notice.TargetUserId.HasValue)
                {
                    return 1;
                }
                // All (and any other type) with a TargetUserId counts as 1 user; otherwise every
                // user known to the identity store is counted.
                return await _identityUserRepository.GetCountAsync();
            }
        }
    }

    /// <summary>
    /// Shared by every method that returns notices; IsRead is left unset here and filled only by
    /// GetMyAsync.
    /// </summary>
    private static NoticeDto ToDto(SysNotice notice) => new()
    {
        Id = notice.Id,
        Title = notice.Title,
        Content = notice.Content,
        Type = notice.Type,
        IsTop = notice.IsTop,
        IsPublished = notice.IsPublished,
        PublishTime = notice.PublishTime,
        TargetUserId = notice.TargetUserId,
        TargetType = notice.TargetType,
        TargetKey = notice.TargetKey,
        CreationTime = notice.CreationTime
    };
}
