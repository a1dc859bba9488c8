/*
 * Reads and writes each user's data visibility rule, which is a scope type plus an optional
 * department organization unit. Reading needs the RenraTia.DataScopes permission, and writing also
 * needs RenraTia.DataScopes.Manage. Listing pages the stored rules and resolves user names and
 * department display names through lookup dictionaries. The single view is keyed by user id and
 * falls back to the Self scope when the user has no rule. SetAsync inserts or updates the rule,
 * then returns the freshly read view through GetAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace RenraTia.Platform;

[Authorize("RenraTia.DataScopes")]
public class DataScopeAppService : RenraTiaAppService, IDataScopeAppService
{
    private readonly IRepository<UserDataScope, Guid> _scopeRepository;
    private readonly IRepository<OrganizationUnit, Guid> _ouRepository;
    private readonly IIdentityUserRepository _userRepository;

    public DataScopeAppService(
        IRepository<UserDataScope, Guid> scopeRepository,
        IRepository<OrganizationUnit, Guid> ouRepository,
        IIdentityUserRepository userRepository)
    {
        _scopeRepository = scopeRepository;
        _ouRepository = ouRepository;
        _userRepository = userRepository;
    }

    public virtual async Task<PagedResultDto<DataScopeDto>> GetListAsync(GetDataScopesInput input)
    {
        // All stored rules are counted and paged; GetDataScopesInput contributes only SkipCount
        // and MaxResultCount here.
        var query = await _scopeRepository.GetQueryableAsync();
        var totalCount = await AsyncExecuter.CountAsync(query);
        var items = await AsyncExecuter.ToListAsync(
            query.OrderByDescending(x => x.CreationTime)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount));

        var userMap = new System.Collections.Generic.Dictionary<Guid, string>();
        // Each distinct user on the page is looked up once. Users that no longer exist are left
        // out of the map, so their UserName comes back null.
        foreach (var userId in items.Select(x => x.UserId).Distinct())
        {
            var user = await _userRepository.FindAsync(userId);
            if (user != null) userMap[userId] = user.UserName;
        }
        // Every organization unit is loaded to build the id-to-display-name map. A rule with no
        // department, or with an unknown one, gets a null DepartmentName.
        var allOus = await _ouRepository.GetListAsync();
        var ouMap = allOus.ToDictionary(x => x.Id, x => x.DisplayName);

        var dtos = items.Select(x => new DataScopeDto
        {
            UserId = x.UserId,
            UserName = userMap.GetValueOrDefault(x.UserId),
            Scope = x.Scope,
            DepartmentId = x.DepartmentId,
            DepartmentName = x.DepartmentId.HasValue ? ouMap.GetValueOrDefault(x.DepartmentId.Value) : null
        }).ToList();

        return new PagedResultDto<DataScopeDto>(totalCount, dtos);
    }

    public virtual async Task<DataScopeDto> GetAsync(Guid id)
    {
        // id is a user id, not a rule id, and a missing user leaves UserName null.
        var user = await _userRepository.FindAsync(id);
        var scopeQuery = await _scopeRepository.GetQueryableAsync();
        // If several rules exist for the user, only the first one returned is used.
        var scope = (await AsyncExecuter.ToListAsync(scopeQuery.Where(x => x.UserId == id))).FirstOrDefault();

        // A user with no stored rule is reported as Self with no department, even when the user
        // does not exist.
        var dto = scope == null
            ? new DataScopeDto { UserId = id, Scope = DataScopeType.Self }
            : new DataScopeDto { UserId = id, Scope = scope.Scope, DepartmentId = scope.DepartmentId };

        dto.UserName = user?.UserName;
        if (dto.DepartmentId.HasValue)
        {
            var ou = await _ouRepository.FindAsync(dto.DepartmentId.Value);
            dto.DepartmentName = ou?.DisplayName;
        }

        return dto;
    }

    [Authorize("RenraTia.DataScopes.Manage")]
    public virtual async Task<DataScopeDto> SetAsync(Guid id, UpdateDataScopeDto input)
    {
        // 每用户至多一条规则：无则新建，有则调整。
        var scopeQuery = await _scopeRepository.GetQueryableAsync();
        var existing = (await AsyncExecuter.ToListAsync(scopeQuery.Where(x => x.UserId == id))).FirstOrDefault();
        if (existing == null)
        {
            existing = new UserDataScope(GuidGenerator.Create(), id, input.Scope, input.DepartmentId);
            // autoSave writes the row immediately, so the GetAsync call below reads the saved
            // rule.
            await _scopeRepository.InsertAsync(existing, autoSave: true);
        }
        else
        {
            // The department is overwritten exactly as given, so passing no DepartmentId clears
            // the previous one.
            existing.Scope = input.Scope;
            existing.DepartmentId = input.DepartmentId;
            await _scopeRepository.UpdateAsync(existing, autoSave: true);
        }

        // Returns the same view GetAsync builds, with user and department names resolved.
        return await GetAsync(id);
    }
}
