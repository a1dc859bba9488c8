/*
 * Host-side audit trail of operations on a tenant's profile (brand edits, mode switches, cache
 * invalidation), and the logger that writes it without ever failing its caller.
 */
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace RenraTia.MultiTenancy;

/// <summary>
/// Holds one row per operation, with the tenant as a plain column. The logger always inserts it
/// with the host as current tenant.
/// </summary>
public class TenantOperationAuditLog : CreationAuditedAggregateRoot<Guid>
{
    public virtual Guid TenantId { get; protected set; }
    public virtual string Action { get; protected set; } = null!;
    public virtual string TargetKey { get; protected set; } = null!;
    public virtual string? OldValue { get; protected set; }
    public virtual string? NewValue { get; protected set; }
    public virtual string? OperatorName { get; protected set; }
    public virtual string? IpAddress { get; protected set; }
    /// <summary>
    /// Elapsed time and the Result text come from the caller; nothing here measures or checks them.
    /// </summary>
    public virtual long ElapsedMs { get; protected set; }
    public virtual string Result { get; protected set; } = null!;
    public virtual string? Error { get; protected set; }

    protected TenantOperationAuditLog()
    {
    }

    public TenantOperationAuditLog(Guid id, Guid tenantId, string action, string targetKey, string? oldValue, string? newValue,
        string? operatorName, string? ipAddress, long elapsedMs, string result, string? error) : base(id)
    {
        TenantId = tenantId;
        Action = action;
        TargetKey = targetKey;
        OldValue = oldValue;
        NewValue = newValue;
        OperatorName = operatorName;
        IpAddress = ipAddress;
        ElapsedMs = elapsedMs;
        Result = result;
        Error = error;
    }
}

/// <summary>
/// Writes audit rows so that storing them can neither fail the caller's operation nor be rolled
/// back with it.
/// </summary>
public class TenantOperationAuditLogger : ITransientDependency
{
    private readonly IRepository<TenantOperationAuditLog, Guid> _repository;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly ICurrentTenant _currentTenant;
    private readonly ICurrentUser _currentUser;
    private readonly IGuidGenerator _guidGenerator;
    private readonly ILogger<TenantOperationAuditLogger> _logger;

    public TenantOperationAuditLogger(IRepository<TenantOperationAuditLog, Guid> repository, IUnitOfWorkManager unitOfWorkManager,
        ICurrentTenant currentTenant, ICurrentUser currentUser, IGuidGenerator guidGenerator, ILogger<TenantOperationAuditLogger> logger)
    {
        _repository = repository;
        _unitOfWorkManager = unitOfWorkManager;
        _currentTenant = currentTenant;
        _currentUser = currentUser;
        _guidGenerator = guidGenerator;
        _logger = logger;
    }

    /// <summary>Written in its own unit of work on the host side; false when it could not be stored.</summary>
    public async Task<bool> WriteAsync(Guid tenantId, string action, string targetKey, string? oldValue, string? newValue,
        string? ipAddress, long elapsedMs, string result, string? error)
    {
        try
        {
            // The tenant is switched to the host before the unit of work begins, so the new unit
            // opens under the host context. Disposing the scope restores the caller's tenant.
            using (_currentTenant.Change(null))
            using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
            {
                // The operator is the current user's name, null when nobody is signed in.
                await _repository.InsertAsync(new TenantOperationAuditLog(_guidGenerator.Create(), tenantId, action, targetKey, oldValue,
                    newValue, _currentUser.UserName, ipAddress, elapsedMs, result, error));
                await uow.CompleteAsync();
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including during commit, is logged as a warning with tenant and action.
            // The false result lets the caller decide what to do.
            _logger.LogWarning(ex, "租户 {TenantId} 的操作审计 {Action} 写入失败。", tenantId, action);
            return false;
        }
    }
}
