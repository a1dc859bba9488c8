/*
 * Centralizes row-level data-scope filtering for education queries. Callers first resolve the
 * current user's DataScopeInfo, then pass that same instance to Apply or the Scoped*IdsAsync
 * helpers. Students and course classes are filtered by department and creator, while orders are
 * scoped through their student. The Id helpers return deferred queries so the filter can be
 * composed into the caller's query as a subquery, and null means no restriction. It also picks the
 * default department for newly created records.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Platform;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace RenraTia.Education;

/// <summary>
/// 教育侧全部的角色数据作用域查询入口：
/// 收口服务层的数据权限过滤，替代各用例里重复出现的 ApplyDataScope(DepartmentId, CreatorId) 判断。
/// 只提供「把数据查询限制在当前用户有权范围内」的能力，不做写权限拦截（写权限由用例逻辑单独判断）。
/// </summary>
public class EducationDataScopeProvider : ITransientDependency
{
    private readonly IDataScopeResolver _resolver;
    private readonly IRepository<Student, Guid> _studentRepository;
    private readonly IRepository<CourseClass, Guid> _classRepository;
    private readonly IRepository<EnrollmentOrder, Guid> _orderRepository;
    private readonly Volo.Abp.Identity.IIdentityUserRepository _userRepository;
    private readonly ICurrentUser _currentUser;

    public EducationDataScopeProvider(
        IDataScopeResolver resolver,
        IRepository<Student, Guid> studentRepository,
        IRepository<CourseClass, Guid> classRepository,
        IRepository<EnrollmentOrder, Guid> orderRepository,
        Volo.Abp.Identity.IIdentityUserRepository userRepository,
        ICurrentUser currentUser)
    {
        _resolver = resolver;
        _studentRepository = studentRepository;
        _classRepository = classRepository;
        _orderRepository = orderRepository;
        _userRepository = userRepository;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Callers resolve once and pass the result to every other method here, so all filters in one
    /// operation agree.
    /// </summary>
    public virtual Task<DataScopeInfo> ResolveAsync() => _resolver.ResolveAsync();

    /// <summary>
    /// Students and classes share one ApplyDataScope rule keyed by DepartmentId and CreatorId.
    /// </summary>
    public virtual IQueryable<Student> Apply(IQueryable<Student> query, DataScopeInfo scope)
        => query.ApplyDataScope(scope, x => x.DepartmentId, x => x.CreatorId);

    public virtual IQueryable<CourseClass> Apply(IQueryable<CourseClass> query, DataScopeInfo scope)
        => query.ApplyDataScope(scope, x => x.DepartmentId, x => x.CreatorId);

    /// <summary>在当前范围内的学员 Id 查询；全范围时返回 null 表示不限制。</summary>
    public virtual async Task<IQueryable<Guid>?> ScopedStudentIdsAsync(DataScopeInfo scope)
    {
        // Full scope short-circuits to null, and callers must treat null as unrestricted, never as
        // an empty set.
        if (scope.IsAll)
        {
            return null;
        }
        var students = Apply(await _studentRepository.GetQueryableAsync(), scope);
        // The query is not executed here, so it can be embedded in a larger query.
        return students.Select(x => x.Id);
    }

    /// <summary>在当前范围内的课程班 Id 查询；全范围时返回 null 表示不限制。</summary>
    public virtual async Task<IQueryable<Guid>?> ScopedClassIdsAsync(DataScopeInfo scope)
    {
        if (scope.IsAll)
        {
            return null;
        }
        var classes = Apply(await _classRepository.GetQueryableAsync(), scope);
        return classes.Select(x => x.Id);
    }

    /// <summary>在当前范围内的报名单 Id 查询（按所属学员范围过滤）；全范围时返回 null 表示不限制。</summary>
    public virtual async Task<IQueryable<Guid>?> ScopedOrderIdsAsync(DataScopeInfo scope)
    {
        if (scope.IsAll)
        {
            return null;
        }
        // An order is in scope exactly when its student is in scope.
        var studentIds = await ScopedStudentIdsAsync(scope);
        // Keeps the null-means-unrestricted convention if the student helper returns null.
        if (studentIds == null)
        {
            return null;
        }
        // Contains over the student-Id query composes into a subquery, so no student list is
        // loaded into memory.
        var orders = (await _orderRepository.GetQueryableAsync())
            .Where(x => studentIds.Contains(x.StudentId));
        return orders.Select(x => x.Id);
    }

    /// <summary>学员等数据创建时继承「当前受权部门」：从本人部门列表里按编码排序取主部门（无部门则为 null）。</summary>
    public virtual async Task<Guid?> DefaultDepartmentIdAsync()
    {
        var userId = _currentUser.Id;
        // An anonymous caller gets no default department.
        if (userId == null)
        {
            return null;
        }
        // Taking the organization unit with the lowest Code makes the choice deterministic, and a
        // user with no units gets null.
        var unit = (await _userRepository.GetOrganizationUnitsAsync(userId.Value))
            .OrderBy(x => x.Code)
            .FirstOrDefault();
        return unit?.Id;
    }
}
