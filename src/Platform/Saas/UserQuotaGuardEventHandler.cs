/*
 * Rejects a newly created Identity user when the current tenant's user count now exceeds its
 * edition's MaxUsers. The handler runs after the user row exists and reads a quota snapshot, with
 * counts, for the current tenant. When the count is over the limit it throws a friendly
 * warning-level exception. Host users and tenants without a limit pass untouched.
 */
using RenraTia.Localization;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.EventBus;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 用户配额（MaxUsers）门禁：Identity 用户创建后检查租户是否超过版本允许的用户数，超额则抛
/// <see cref="UserFriendlyException"/> 回滚整个创建。
/// 不限制时（租户无版本 / MaxUsers = 0）直接放行。
/// </summary>
public class UserQuotaGuardEventHandler :
    ILocalEventHandler<EntityCreatedEventData<IdentityUser>>,
    ITransientDependency
{
    private readonly ITenantQuotaService _quotaService;
    private readonly ICurrentTenant _currentTenant;
    private readonly IStringLocalizer<RenraTiaResource> _localizer;

    public UserQuotaGuardEventHandler(
        ITenantQuotaService quotaService,
        ICurrentTenant currentTenant,
        IStringLocalizer<RenraTiaResource> localizer)
    {
        _quotaService = quotaService;
        _currentTenant = currentTenant;
        _localizer = localizer;
    }

    public async Task HandleEventAsync(EntityCreatedEventData<IdentityUser> eventData)
    {
        // Host 侧用户不受租户配额约束
        if (!_currentTenant.Id.HasValue)
        {
            return;
        }

        // includeCounts: true asks the snapshot to fill CurrentUsers, which the comparison below
        // depends on.
        var quota = await _quotaService.GetSnapshotAsync(_currentTenant.Id, includeCounts: true);
        if (!quota.HasEdition || quota.MaxUsers <= 0)
        {
            return;
        }

        // The test is strictly greater because the new user is already counted. With MaxUsers 10,
        // the tenth user gives CurrentUsers 10 and passes. The eleventh gives 11 and is rejected,
        // and the message shows 10 as the existing count.
        if (quota.CurrentUsers > quota.MaxUsers)
        {
            throw new UserFriendlyException(
                _localizer["Saas:UserQuotaExceeded",
                    quota.CurrentUsers - 1, // 超额前已有的人数（本次创建已计入 CurrentUsers）
                    quota.MaxUsers,
                    quota.EditionName ?? "-"],
                logLevel: LogLevel.Warning);
        }
    }
}
