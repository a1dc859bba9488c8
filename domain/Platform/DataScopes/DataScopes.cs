/*
 * Row-level data scope: each user's stored rule (UserDataScope), the resolved scope of the current
 * user (DataScopeInfo, from IDataScopeResolver) and the query filter that applies it by department
 * and creator.
 */
using System.Linq.Expressions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;

namespace RenraTia.Platform;

/// <summary>
/// A user with no stored UserDataScope row is resolved as Self, so only their own rows pass the
/// filter.
/// </summary>
public enum DataScopeType
{
    /// <summary>本人创建的数据（默认）。</summary>
    Self = 0,
    /// <summary>指定部门（未指定时为本人所在部门）。</summary>
    Department = 1,
    /// <summary>指定部门及其下级部门。</summary>
    DepartmentAndChildren = 2,
    /// <summary>全部数据。</summary>
    All = 3
}

/// <summary>
/// The resolver takes the first row it finds for a user, so only one rule per user has any effect.
/// </summary>
public class UserDataScope : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid UserId { get; protected set; }
    public virtual DataScopeType Scope { get; set; }
    /// <summary>
    /// Read only for Department and DepartmentAndChildren; when null, the resolver uses the
    /// organization units the user belongs to.
    /// </summary>
    public virtual Guid? DepartmentId { get; set; }

    protected UserDataScope()
    {
    }

    public UserDataScope(Guid id, Guid userId, DataScopeType scope, Guid? departmentId) : base(id)
    {
        UserId = userId;
        Scope = scope;
        DepartmentId = departmentId;
    }
}

/// <summary>The current user's resolved scope: everything, or rows of these departments plus the user's own rows.</summary>
public class DataScopeInfo
{
    /// <summary>
    /// ApplyDataScope checks IsAll first and ignores the other fields when it is set; it is also
    /// true, with a null UserId, when nobody is signed in.
    /// </summary>
    public bool IsAll { get; init; }
    public Guid? UserId { get; init; }
    /// <summary>
    /// Empty means the filter keeps only the rows the user created.
    /// </summary>
    public IReadOnlyList<Guid> DepartmentIds { get; init; } = [];
}

public interface IDataScopeResolver
{
    Task<DataScopeInfo> ResolveAsync();
}

public class DataScopeResolver : IDataScopeResolver, ITransientDependency
{
    private readonly IRepository<UserDataScope, Guid> _scopeRepository;
    private readonly IRepository<OrganizationUnit, Guid> _ouRepository;
    private readonly IIdentityUserRepository _userRepository;
    private readonly ICurrentUser _currentUser;

    public DataScopeResolver(IRepository<UserDataScope, Guid> scopeRepository, IRepository<OrganizationUnit, Guid> ouRepository,
        IIdentityUserRepository userRepository, ICurrentUser currentUser)
    {
        _scopeRepository = scopeRepository;
        _ouRepository = ouRepository;
        _userRepository = userRepository;
        _currentUser = currentUser;
    }

    public virtual async Task<DataScopeInfo> ResolveAsync()
    {
        // Without a signed-in user (background jobs) there is nobody to narrow to.
        if (_currentUser.Id is not { } userId)
        {
            return new DataScopeInfo { IsAll = true };
        }

        // No rule falls back to Self, which returns at once without querying any departments.
        var rule = await _scopeRepository.FirstOrDefaultAsync(x => x.UserId == userId);
        var scope = rule?.Scope ?? DataScopeType.Self;
        if (scope == DataScopeType.All)
        {
            return new DataScopeInfo { IsAll = true, UserId = userId };
        }
        if (scope == DataScopeType.Self)
        {
            return new DataScopeInfo { UserId = userId };
        }

        // rule cannot be null here, because a missing rule resolves to Self and has already
        // returned. A stored department id that no longer exists gives an empty list, leaving the
        // user with only their own rows.
        var departments = rule!.DepartmentId.HasValue
            ? await _ouRepository.GetListAsync(x => x.Id == rule.DepartmentId.Value)
            : await _userRepository.GetOrganizationUnitsAsync(userId);
        var ids = departments.Select(x => x.Id).ToList();
        if (scope == DataScopeType.DepartmentAndChildren)
        {
            // Organization unit codes are dot-separated paths, so a code followed by a dot
            // prefixes every descendant at any depth. For example, 00001 adds 00001.00002 and
            // 00001.00002.00003 but not 000010. This runs one query per department.
            foreach (var code in departments.Select(x => x.Code))
            {
                ids.AddRange((await _ouRepository.GetListAsync(x => x.Code.StartsWith(code + "."))).Select(x => x.Id));
            }
        }
        // Distinct drops the repeats that overlapping departments and their descendants produce.
        return new DataScopeInfo { UserId = userId, DepartmentIds = ids.Distinct().ToList() };
    }
}

public static class DataScopeQueryableExtensions
{
    /// <summary>Keeps the rows of the scope's departments and the rows the user created; all rows when the scope is All.</summary>
    public static IQueryable<T> ApplyDataScope<T>(this IQueryable<T> query, DataScopeInfo scope,
        Expression<Func<T, Guid?>> departmentIdSelector, Expression<Func<T, Guid?>> creatorIdSelector)
    {
        if (scope.IsAll)
        {
            return query;
        }
        // The ids are cast to Guid? so that Contains compares against the nullable department
        // column; a row with a null department never matches.
        var departmentIds = scope.DepartmentIds.Select(x => (Guid?)x).ToList();
        var userId = scope.UserId;
        // The rule is written once as an expression over two values and then spliced onto the row,
        // so the query provider receives one predicate it can translate.
        Expression<Func<Guid?, Guid?, bool>> rule = (department, creator)
            => departmentIds.Contains(department) || (userId != null && creator == userId);
        // Both selectors are moved onto one parameter: the creator selector's parameter is swapped
        // for the department selector's. For example, d => d.DeptId with c => c.CreatorId yields r
        // => departmentIds.Contains(r.DeptId) || (userId != null && r.CreatorId == userId).
        var row = departmentIdSelector.Parameters[0];
        var body = new ParameterReplacer(new Dictionary<ParameterExpression, Expression>
        {
            [rule.Parameters[0]] = departmentIdSelector.Body,
            [rule.Parameters[1]] = new ParameterReplacer(new() { [creatorIdSelector.Parameters[0]] = row }).Visit(creatorIdSelector.Body)
        }).Visit(rule.Body);
        return query.Where(Expression.Lambda<Func<T, bool>>(body, row));
    }

    private sealed class ParameterReplacer(Dictionary<ParameterExpression, Expression> map) : ExpressionVisitor
    {
        /// <summary>
        /// Parameters missing from the map, such as those of lambdas nested inside a selector, are
        /// left unchanged.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression node) => map.GetValueOrDefault(node, node);
    }
}
