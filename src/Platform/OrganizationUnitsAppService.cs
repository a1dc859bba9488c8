/*
 * Serves the department tree, which is stored as ABP organization units, together with member
 * counts and membership changes. GetTreeAsync loads every unit and counts each unit's direct
 * members. It then links the nodes by ParentId and sums the counts up the tree. GetLookupAsync
 * uses the same Code ordering to build an indented flat list. Create and rename share one
 * sibling-name check, and create also limits depth through GetLevel, which reads the dotted Code
 * path. Member search builds one user query, optionally limited to or excluding a unit's members,
 * then pages it and looks up each listed user's departments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace RenraTia.Platform;

/// <summary>
/// 组织架构（部门）服务 —— 复用 ABP Identity 的 OrganizationUnit，
/// 树形 + 人员聚合一次查询返回。
/// </summary>
[Authorize("RenraTia.OrganizationUnits")]
public class OrganizationUnitsAppService : RenraTiaAppService, IOrganizationUnitsAppService
{
    /// <summary>部门层级上限。</summary>
    private const int MaxDepth = 5;
    /// <summary>
    /// Passed to Check.NotNullOrWhiteSpace in create and rename. That call rejects null,
    /// whitespace-only or longer names and returns the accepted value.
    /// </summary>
    private const int MaxDisplayNameLength = 128;

    private readonly IRepository<OrganizationUnit, Guid> _ouRepository;
    /// <summary>
    /// Queryable user repository used for filtering and paging in GetMembersAsync. The Identity
    /// user repository below serves membership lookups and per-unit counts.
    /// </summary>
    private readonly IRepository<IdentityUser, Guid> _userQueryRepository;
    private readonly IIdentityUserRepository _userRepository;
    private readonly IdentityUserManager _userManager;
    private readonly OrganizationUnitManager _ouManager;

    public OrganizationUnitsAppService(
        IRepository<OrganizationUnit, Guid> ouRepository,
        IRepository<IdentityUser, Guid> userQueryRepository,
        IIdentityUserRepository userRepository,
        IdentityUserManager userManager,
        OrganizationUnitManager ouManager)
    {
        _ouRepository = ouRepository;
        _userQueryRepository = userQueryRepository;
        _userRepository = userRepository;
        _userManager = userManager;
        _ouManager = ouManager;
    }

    /// <inheritdoc />
    public virtual async Task<ListResultDto<OrganizationUnitNodeDto>> GetTreeAsync()
    {
        // Loads every unit in one list, but each unit then triggers its own member-count query, so
        // the tree costs one count query per department.
        var units = await _ouRepository.GetListAsync();

        var nodes = new List<OrganizationUnitNodeDto>(units.Count);
        // Ordering by Code puts each parent before its descendants and keeps siblings in Code
        // order. That order becomes the order of both Children and roots.
        foreach (var unit in units.OrderBy(x => x.Code))
        {
            nodes.Add(new OrganizationUnitNodeDto
            {
                Id = unit.Id,
                ParentId = unit.ParentId,
                Code = unit.Code ?? string.Empty,
                DisplayName = unit.DisplayName,
                MemberCount = await GetMemberCountAsync(unit.Id), // 本部门直挂人数
                Level = GetLevel(unit.Code)
            });
        }

        // 建树：按 ParentId 挂接；找不到父节点者视为根。
        var dict = nodes.ToDictionary(x => x.Id);
        var roots = new List<OrganizationUnitNodeDto>();
        foreach (var node in nodes)
        {
            // A node whose ParentId is not among the loaded units becomes a root instead of being
            // dropped.
            if (node.ParentId.HasValue && dict.TryGetValue(node.ParentId.Value, out var parent))
            {
                parent.Children.Add(node);
            }
            else
            {
                roots.Add(node);
            }
        }

        // 自底向上累加子树人数
        foreach (var root in roots)
        {
            // Runs only after linking, so each TotalMemberCount covers the whole subtree. A user
            // placed directly in both a unit and its child is counted once per unit.
            Accumulate(root);
        }

        return new ListResultDto<OrganizationUnitNodeDto>(roots);
    }

    /// <inheritdoc />
    [Authorize("RenraTia.OrganizationUnits.Create")]
    public virtual async Task<OrganizationUnitNodeDto> CreateAsync(CreateOrganizationUnitDto input)
    {
        var displayName = Check.NotNullOrWhiteSpace(input.DisplayName, nameof(input.DisplayName), MaxDisplayNameLength);

        // 深度上限：若有父节点，Code 段数须小于上限
        if (input.ParentId.HasValue)
        {
            // Example: a parent Code with five segments has level 5, equal to MaxDepth, so the
            // request is refused. A level-4 parent is allowed, and its child lands at level 5.
            // Top-level units skip this check.
            var parent = await _ouRepository.GetAsync(input.ParentId.Value);
            if (GetLevel(parent.Code) >= MaxDepth)
            {
                throw new BusinessException("RenraTia:050006")
                    .WithData("MaxDepth", MaxDepth);
            }
        }

        // Sibling names are checked before the unit is built, so a duplicate never reaches the
        // manager.
        await EnsureNameNotDuplicatedAsync(displayName, input.ParentId);

        var unit = new OrganizationUnit(GuidGenerator.Create(), displayName, input.ParentId, CurrentTenant.Id);
        // Code is known only after this call, which is why the returned Level is read from
        // unit.Code afterwards. A new unit has no members, so both counts are returned as zero.
        await _ouManager.CreateAsync(unit); // 自动分配 Code

        return new OrganizationUnitNodeDto
        {
            Id = unit.Id,
            ParentId = unit.ParentId,
            Code = unit.Code ?? string.Empty,
            DisplayName = unit.DisplayName,
            MemberCount = 0,
            TotalMemberCount = 0,
            Level = GetLevel(unit.Code)
        };
    }

    /// <inheritdoc />
    [Authorize("RenraTia.OrganizationUnits.Edit")]
    public virtual async Task<OrganizationUnitNodeDto> RenameAsync(Guid id, UpdateOrganizationUnitDto input)
    {
        var displayName = Check.NotNullOrWhiteSpace(input.DisplayName, nameof(input.DisplayName), MaxDisplayNameLength);
        var unit = await _ouRepository.GetAsync(id);

        // Excluding the unit's own id lets a rename to its current name pass. Only units with the
        // same ParentId are compared.
        await EnsureNameNotDuplicatedAsync(displayName, unit.ParentId, excludeId: id);

        unit.DisplayName = displayName;
        await _ouManager.UpdateAsync(unit);
        await _ouRepository.UpdateAsync(unit, autoSave: true);

        return new OrganizationUnitNodeDto
        {
            Id = unit.Id,
            ParentId = unit.ParentId,
            Code = unit.Code ?? string.Empty,
            DisplayName = unit.DisplayName,
            MemberCount = await GetMemberCountAsync(unit.Id),
            TotalMemberCount = await GetTotalMemberCountAsync(unit.Code), // 子树人数
            Level = GetLevel(unit.Code)
        };
    }

    /// <inheritdoc />
    [Authorize("RenraTia.OrganizationUnits.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        var unit = await _ouRepository.GetAsync(id);

        // Children are checked first, so a unit with both children and members reports the
        // children error.
        var hasChildren = await _ouRepository.AnyAsync(x => x.ParentId == id);
        if (hasChildren)
        {
            throw new BusinessException("RenraTia:050001")
                .WithData("DisplayName", unit.DisplayName);
        }

        // Only direct members are counted here. A unit that reaches this point has no children, so
        // that number equals its subtree total.
        var memberCount = await GetMemberCountAsync(id);
        if (memberCount > 0)
        {
            throw new BusinessException("RenraTia:050002")
                .WithData("DisplayName", unit.DisplayName)
                .WithData("MemberCount", memberCount);
        }

        await _ouRepository.DeleteAsync(id);
    }

    /// <inheritdoc />
    public virtual async Task<PagedResultDto<OrganizationUnitMemberDto>> GetMembersAsync(GetOrganizationUnitMembersInput input)
    {
        var query = await _userQueryRepository.GetQueryableAsync();

        if (input.OrganizationUnitId.HasValue)
        {
            // ExcludeMembers = true（成员选择器）：排除已在本部门的成员
            var members = await _userRepository.GetUsersInOrganizationUnitAsync(input.OrganizationUnitId.Value);
            var memberIds = members.Select(x => x.Id).ToList();
            // With ExcludeMembers false the query keeps only these ids, and an empty membership
            // returns an empty page at once. With ExcludeMembers true these ids are removed, and
            // when there are none every user stays. Without OrganizationUnitId, ExcludeMembers has
            // no effect.
            if (!input.ExcludeMembers)
            {
                if (memberIds.Count == 0)
                {
                    return new PagedResultDto<OrganizationUnitMemberDto>(0, new List<OrganizationUnitMemberDto>());
                }

                query = query.Where(x => memberIds.Contains(x.Id));
            }
            else if (memberIds.Count > 0)
            {
                query = query.Where(x => !memberIds.Contains(x.Id));
            }
        }

        if (!string.IsNullOrWhiteSpace(input.FilterText))
        {
            // The trimmed text is matched as a substring of the user name, name, surname or email;
            // null optional fields are skipped.
            var filter = input.FilterText!.Trim();
            query = query.Where(x =>
                x.UserName.Contains(filter) ||
                (x.Name != null && x.Name.Contains(filter)) ||
                (x.Surname != null && x.Surname.Contains(filter)) ||
                (x.Email != null && x.Email.Contains(filter)));
        }

        // Counted on the filtered query before Skip and Take, so the total reports all matches,
        // not the page size.
        var totalCount = await AsyncExecuter.CountAsync(query);
        // Ordering by UserName gives paging a fixed order between requests.
        var users = await AsyncExecuter.ToListAsync(
            query.OrderBy(x => x.UserName).Skip(input.SkipCount).Take(input.MaxResultCount));

        var dtos = new List<OrganizationUnitMemberDto>(users.Count);
        foreach (var user in users)
        {
            // One membership query per user on the page. Departments are joined in Code order with
            // the enumeration comma, and DepartmentNames stays null when the user has none.
            var units = await _userRepository.GetOrganizationUnitsAsync(user.Id);
            dtos.Add(new OrganizationUnitMemberDto
            {
                UserId = user.Id,
                UserName = user.UserName,
                Name = user.Name,
                Surname = user.Surname,
                Email = user.Email,
                DisplayName = BuildDisplayName(user),
                DepartmentNames = units.Count == 0
                    ? null
                    : string.Join("、", units.OrderBy(x => x.Code).Select(x => x.DisplayName))
            });
        }

        return new PagedResultDto<OrganizationUnitMemberDto>(totalCount, dtos);
    }

    /// <inheritdoc />
    [Authorize("RenraTia.OrganizationUnits.ManageMembers")]
    public virtual async Task AddMemberAsync(Guid id, OrganizationUnitMemberInput input)
    {
        // GetAsync throws when the unit does not exist, so membership is never changed for an
        // unknown unit.
        var unit = await _ouRepository.GetAsync(id);

        // 同一用户已直挂本部门则拦截
        var existing = await _userRepository.GetOrganizationUnitsAsync(input.UserId);
        if (existing.Any(x => x.Id == unit.Id))
        {
            throw new BusinessException("RenraTia:050004")
                .WithData("DisplayName", unit.DisplayName);
        }

        await _userManager.AddToOrganizationUnitAsync(input.UserId, unit.Id);
    }

    /// <inheritdoc />
    [Authorize("RenraTia.OrganizationUnits.ManageMembers")]
    public virtual async Task RemoveMemberAsync(Guid id, Guid userId)
    {
        var unit = await _ouRepository.GetAsync(id);

        // Removal requires a direct membership in this unit. Otherwise the call fails with a
        // business error instead of silently doing nothing.
        var units = await _userRepository.GetOrganizationUnitsAsync(userId);
        if (!units.Any(x => x.Id == unit.Id))
        {
            throw new BusinessException("RenraTia:050005")
                .WithData("DisplayName", unit.DisplayName);
        }

        await _userManager.RemoveFromOrganizationUnitAsync(userId, unit.Id);
    }

    /// <inheritdoc />
    public virtual async Task<ListResultDto<DepartmentLookupDto>> GetLookupAsync()
    {
        var units = await _ouRepository.GetListAsync();

        // 按 Code 排序（树结构 DFS 顺序）
        var ordered = units.OrderBy(x => x.Code).ToList();

        // Each item is indented from its own Code alone. The flat list reads as a tree only
        // because of the Code ordering above.
        var result = ordered.Select(x => new DepartmentLookupDto
        {
            Id = x.Id,
            DisplayName = BuildIndentedName(x) // 全角空格缩进表达层级
        }).ToList();

        return new ListResultDto<DepartmentLookupDto>(result);
    }

    #region 私有工具

    /// <summary>全角空格缩进表达部门层级。</summary>
    private static string BuildIndentedName(OrganizationUnit unit)
    {
        var level = GetLevel(unit.Code);
        // Example: level 3 gives two full-width spaces before the name; levels 0 and 1 get none.
        return level <= 1 ? unit.DisplayName : new string('　', level - 1) + unit.DisplayName;
    }

    /// <summary>
    /// Counts users assigned directly to the unit; the count is narrowed to int.
    /// </summary>
    private async Task<int> GetMemberCountAsync(Guid unitId)
    {
        // 按部门查询用户总数
        return (int)await _userRepository.GetCountAsync(
            organizationUnitId: unitId);
    }

    /// <summary>本节点的子树总人数（Code 前缀匹配自身及所有子孙）。</summary>
    private async Task<int> GetTotalMemberCountAsync(string? code)
    {
        // A unit without a Code matches no subtree, so its total is zero.
        if (string.IsNullOrWhiteSpace(code))
        {
            return 0;
        }

        // The prefix match includes the unit itself, since its Code starts with itself, plus every
        // unit whose Code extends it. Each unit is counted separately, the same way Accumulate
        // sums them.
        var descendants = await _ouRepository.GetListAsync(x => x.Code != null && x.Code.StartsWith(code!));
        var total = 0;
        foreach (var unit in descendants)
        {
            total += await GetMemberCountAsync(unit.Id);
        }

        return total;
    }

    /// <summary>同一父节点下不允许重名。<paramref name="excludeId"/>：重命名时排除自身以免误判。</summary>
    private async Task EnsureNameNotDuplicatedAsync(string displayName, Guid? parentId, Guid? excludeId = null)
    {
        // ParentId must equal the given value, so only siblings are compared. A null excludeId
        // leaves all of them in the check.
        var duplicated = await _ouRepository.AnyAsync(x =>
            x.DisplayName == displayName &&
            x.ParentId == parentId &&
            (excludeId == null || x.Id != excludeId));
        if (duplicated)
        {
            throw new BusinessException("RenraTia:050003")
                .WithData("DisplayName", displayName);
        }
    }

    /// <summary>自底向上累加子树人数。</summary>
    private static void Accumulate(OrganizationUnitNodeDto node)
    {
        // Children are finished before their totals are added. Example: a node with 2 direct
        // members and children totalling 3 and 1 gets 6.
        var total = node.MemberCount;
        foreach (var child in node.Children)
        {
            Accumulate(child);
            total += child.TotalMemberCount;
        }

        node.TotalMemberCount = total;
    }

    /// <summary>Code 为 MaterializedPath，形如 "0001"、"0001.0002"、"0001.0002.0005"，段数即为层级。</summary>
    private static int GetLevel(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return 0;
        }

        // Example: "0001.0002.0005" has two dots, so its level is 3; a null or blank Code gives
        // level 0.
        return code!.Count(c => c == '.') + 1;
    }

    /// <summary>统一显示名规则：姓名 → 用户名。</summary>
    private static string BuildDisplayName(IdentityUser user)
    {
        // A null Name or Surname concatenates as empty. With only Name set, the trailing space is
        // trimmed away. With both null, the result is blank, so UserName is used.
        var displayName = (user.Name + " " + user.Surname).Trim();
        return string.IsNullOrWhiteSpace(displayName) ? user.UserName : displayName;
    }

    #endregion
}
