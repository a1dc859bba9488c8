/*
 * Builds a read-only operations snapshot of one tenant for a host-side caller holding the
 * impersonation permission. GetSnapshotAsync reads the tenant's name first, then switches the
 * current tenant so every repository query is limited to that tenant. SumOrZeroAsync and Round
 * turn money totals into two-decimal values, with zero for empty sets. BuildNotes then adds notes
 * to the finished snapshot, and each call is counted in telemetry and logged.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using RenraTia.Education;
using RenraTia.Permissions;
using RenraTia.Platform.Telemetry;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Tenancy;

/// <summary>
/// 跨租户巡检应用服务。
///
/// 只表达 SaaS 运营语义：宿主切入目标租户后汇总运营数字。
/// 框架能力（换租户、租户在不在）全部用 ABP 现有接口，不重造轮子。
/// </summary>
[Authorize(RenraTiaPermissions.TenantProfiles.Impersonate)]
public class TenantInspectionAppService : RenraTiaAppService, ITenantInspectionAppService
{
    private readonly ICurrentTenant _currentTenant;
    private readonly ITenantStore _tenantStore;
    private readonly IRepository<Student, Guid> _studentRepository;
    private readonly IRepository<CourseClass, Guid> _classRepository;
    private readonly IRepository<Lesson, Guid> _lessonRepository;
    private readonly IRepository<EnrollmentOrder, Guid> _orderRepository;
    private readonly IClock _clock;

    public TenantInspectionAppService(
        ICurrentTenant currentTenant,
        ITenantStore tenantStore,
        IRepository<Student, Guid> studentRepository,
        IRepository<CourseClass, Guid> classRepository,
        IRepository<Lesson, Guid> lessonRepository,
        IRepository<EnrollmentOrder, Guid> orderRepository,
        IClock clock)
    {
        _currentTenant = currentTenant;
        _tenantStore = tenantStore;
        _studentRepository = studentRepository;
        _classRepository = classRepository;
        _lessonRepository = lessonRepository;
        _orderRepository = orderRepository;
        _clock = clock;
    }

    public async Task<TenantInspectionSnapshotDto> GetSnapshotAsync(Guid tenantId)
    {
        // A single clock reading anchors both time windows and GeneratedAt.
        var now = _clock.Now;
        // The month window starts at midnight on day 1 of the clock's month. A reading of 15 March
        // 14:30 gives 1 March 00:00.
        var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Unspecified);
        // This counts back from midnight, not from the current time. A reading of 31 March 10:00
        // gives 1 March 00:00.
        var last30Days = now.Date.AddDays(-30);

        // 租户名称在切换上下文之前从租户存储查询。
        var info = await _tenantStore.FindAsync(tenantId);

        // 以下统计量全部在目标租户上下文内查询。
        using var change = _currentTenant.Change(tenantId);

        // The tenant switch lasts until the method returns, so every query below runs as the
        // target tenant, including the sum inside the initializer. Counts are cast from long to
        // int.
        var studentCount = (int)await _studentRepository.GetCountAsync();
        var classCount = (int)await _classRepository.GetCountAsync();
        var lessonCountLast30Days = await AsyncExecuter.CountAsync(
            (await _lessonRepository.GetQueryableAsync()).Where(x => x.LessonDate >= last30Days));

        var orders = await _orderRepository.GetQueryableAsync();
        var monthOrders = orders.Where(x => x.CreationTime >= monthStart);
        var orderCountThisMonth = await AsyncExecuter.CountAsync(monthOrders);

        // Paid and refunded are summed in two separate queries over this filter. With 300 paid and
        // 50 refunded, the result is 250.
        var notClosedOrders = monthOrders.Where(x => x.Status != EnrollmentOrderStatus.Closed);
        var paidAmountThisMonth =
            await SumOrZeroAsync(notClosedOrders, x => x.PaidAmount)
            - await SumOrZeroAsync(notClosedOrders, x => x.RefundedAmount);

        // Unlike the figures above, arrears are not limited to this month. The rule applies to all
        // of the tenant's orders.
        var arrearsOrders = orders.Where(EnrollmentFinanceRules.Arrears());

        var snapshot = new TenantInspectionSnapshotDto
        {
            TenantId = tenantId,
            TenantName = info?.Name,
            StudentCount = studentCount,
            ClassCount = classCount,
            LessonCountLast30Days = lessonCountLast30Days,
            OrderCountThisMonth = orderCountThisMonth,
            PaidAmountThisMonth = Round(paidAmountThisMonth),
            OutstandingAmount = await SumOrZeroAsync(
                arrearsOrders,
                x => x.PayableAmount - x.PaidAmount, default),
            GeneratedAt = now
        };

        // This runs last because the notes are chosen from the snapshot's values.
        BuildNotes(snapshot, tenantId);

        RenraTiaTelemetry.TenantInspections.Add(1);
        // A missing tenant name is written as "-".
        Logger.LogWarning(
            "跨租户巡检：操作人 {Operator} 查看租户 {TenantId}（{TenantName}）运营快照。",
            CurrentUser.UserName,
            tenantId,
            snapshot.TenantName ?? "-");

        return snapshot;
    }

    /// <summary>
    /// 对空集合直接返回 0，避免 SUM 在空集合上返回 null；有值时保留两位小数。
    /// </summary>
    private async Task<decimal> SumOrZeroAsync<T>(
        IQueryable<T> query,
        Expression<Func<T, decimal?>> selector,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // On an empty set the sum has no value, and it is returned as zero.
        var value = await AsyncExecuter.SumAsync(query, selector, cancellationToken);
        return value.HasValue ? Round(value.Value) : decimal.Zero;
    }

    /// <summary>
    /// 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// 数据边界说明：零值但容易被误解的指标单独解释，避免运维误判为租户没数据。
    /// </summary>
    private static void BuildNotes(TenantInspectionSnapshotDto snapshot, Guid tenantId)
    {
        // For the empty id, only this note is added and every later note is skipped.
        if (tenantId == Guid.Empty)
        {
            snapshot.Notes.Add("宿主自身不是租户，指标恒为 0。");
            return;
        }

        if (snapshot.TenantName == null)
        {
            snapshot.Notes.Add("该租户在租户表里查不到名称，可能刚被删除或数据源不同步。");
        }

        if (snapshot.StudentCount == 0)
        {
            snapshot.Notes.Add("学员数为 0：该租户还没有建档学员，或独立库尚未初始化数据。");
        }

        if (snapshot.LessonCountLast30Days == 0)
        {
            snapshot.Notes.Add("近 30 天排课为 0：可能确实没排课，也可能是排课日期落在 30 天之前。");
        }

        if (snapshot.OrderCountThisMonth == 0)
        {
            snapshot.Notes.Add("本月订单为 0：只统计本月创建的订单（CreationTime），上月遗留订单不计入。");
        }

        // These three notes are added for every non-empty tenant id, whatever the figures.
        snapshot.Notes.Add("本月实收 = 已收 - 已退，排除已关闭订单（从未成交）；退款按订单上的累计退款额计。");
        snapshot.Notes.Add("欠费金额只算「待支付 / 部分支付且未收齐」的订单，已关闭与退款中订单不计入。");
        snapshot.Notes.Add("所有数字都在目标租户上下文内实时查询，不做缓存，因此与租户后台看到的量一致。");
    }
}
