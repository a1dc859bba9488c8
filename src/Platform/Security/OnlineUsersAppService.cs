/*
 * Lists the identity sessions of every tenant as a page of online users, offers the distinct
 * client ids for a filter, and deletes single session records. Each method turns off the
 * multi-tenant data filter for its whole body, so the caller's tenant never narrows what is seen
 * or deleted. Listing filters and pages the sessions first, then fetches user names for just that
 * page, one batch query per tenant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Security;

/// <summary>
/// 在线用户实现。
/// 数据来源是 ABP Identity 的 <see cref="IdentitySession"/>。
/// 本服务只负责"看谁在线"和"删除会话记录"。
/// </summary>
[Authorize("RenraTia.OnlineUsers")]
public class OnlineUsersAppService : RenraTiaAppService, IOnlineUsersAppService
{
    private readonly IRepository<IdentitySession, Guid> _sessionRepository;
    private readonly IRepository<IdentityUser, Guid> _userRepository;
    private readonly IDataFilter _dataFilter;

    public OnlineUsersAppService(
        IRepository<IdentitySession, Guid> sessionRepository,
        IRepository<IdentityUser, Guid> userRepository,
        IDataFilter dataFilter)
    {
        _sessionRepository = sessionRepository;
        _userRepository = userRepository;
        _dataFilter = dataFilter;
    }

    public virtual async Task<PagedResultDto<OnlineUserDto>> GetListAsync(GetOnlineUsersInput input)
    {
        // 跨租户全量视图：即便当前是租户视角，也要看到整个平台所有租户的在线会话。
        // IdentitySession、IdentityUser 都实现了 IMultiTenant，不过滤的话租户上下文会把它们限成当前租户。
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var query = await _sessionRepository.GetQueryableAsync();

            // FilterText matches as a substring of the IP addresses, device or client id, and a
            // blank value adds no filter.
            if (!string.IsNullOrWhiteSpace(input.FilterText))
            {
                var filter = input.FilterText;
                query = query.Where(x =>
                    (x.IpAddresses != null && x.IpAddresses.Contains(filter)) ||
                    (x.Device != null && x.Device.Contains(filter)) ||
                    (x.ClientId != null && x.ClientId.Contains(filter)));
            }

            // ClientId must match exactly, and it combines with FilterText by AND.
            if (!string.IsNullOrWhiteSpace(input.ClientId))
            {
                query = query.Where(x => x.ClientId == input.ClientId);
            }

            // The count is taken before Skip and Take: with SkipCount 20 and MaxResultCount 10 the
            // page holds matches 21 to 30, while totalCount reports every match.
            var totalCount = await AsyncExecuter.CountAsync(query);

            // Ordering by SessionId gives Skip and Take a deterministic order between page
            // requests.
            var sessions = await AsyncExecuter.ToListAsync(
                query.OrderBy(x => x.SessionId)
                    .Skip(input.SkipCount)
                    .Take(input.MaxResultCount));

            // 用户名仅作展示用的关联，没有导航属性，按租户各批量查一次（用户在各自租户的库里）。
            // An empty page skips the user query; the query still runs with the filter off.
            var users = new List<IdentityUser>();
            foreach (var tenantSessions in sessions.GroupBy(x => x.TenantId))
            {
                var userIds = tenantSessions.Select(x => x.UserId).Distinct().ToList();
                using (CurrentTenant.Change(tenantSessions.Key))
                {
                    users.AddRange(await AsyncExecuter.ToListAsync(
                        (await _userRepository.GetQueryableAsync()).Where(x => userIds.Contains(x.Id))));
                }
            }
            var userMap = users.ToDictionary(x => x.Id, x => x.UserName);

            var items = sessions.Select(x => new OnlineUserDto
            {
                Id = x.Id,
                SessionId = x.SessionId,
                UserId = x.UserId,
                UserName = userMap.TryGetValue(x.UserId, out var name) ? name : null,
                ClientId = x.ClientId,
                Device = x.Device,
                DeviceInfo = x.DeviceInfo,
                IpAddresses = x.IpAddresses,
            }).ToList();

            return new PagedResultDto<OnlineUserDto>(totalCount, items);
        }
    }

    public virtual async Task<ListResultDto<string>> GetClientsAsync()
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            // Loads every session of every tenant and reduces them in memory to the distinct,
            // non-blank client ids, sorted.
            var sessions = await _sessionRepository.GetListAsync();

            return new ListResultDto<string>(
                sessions.Where(x => !string.IsNullOrWhiteSpace(x.ClientId))
                    .Select(x => x.ClientId!)
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList());
        }
    }

    [Authorize("RenraTia.OnlineUsers.ForceLogout")]
    public virtual async Task ForceLogoutAsync(Guid id)
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            // GetAsync throws for an unknown id, so a missing session fails the call; autoSave
            // writes the delete at once.
            var session = await _sessionRepository.GetAsync(id);

            await _sessionRepository.DeleteAsync(session, autoSave: true);
        }
    }
}
