/*
 * Reads subscription orders that match an optional text filter and a creation-time window, and
 * pages through them in a fixed order. For each page it loads the tenant names it has not yet seen
 * in one bulk lookup, then yields one dictionary per order, keyed by column caption. Output stops
 * when the data runs out or when the row cap is reached. The caller pulls rows lazily, so each
 * page is queried only when more rows are requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using RenraTia.Platform.Saas;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;

namespace RenraTia.Platform.Exporting;

public class SubscriptionOrdersExportProvider : ExportProviderBase
{
    private readonly IRepository<TenantSubscriptionOrder, Guid> _orderRepository;
    private readonly IRepository<Tenant, Guid> _tenantRepository;
    private readonly IDataFilter _dataFilter;
    private readonly ICurrentTenant _currentTenant;

    public SubscriptionOrdersExportProvider(
        IRepository<TenantSubscriptionOrder, Guid> orderRepository,
        IRepository<Tenant, Guid> tenantRepository,
        IAsyncQueryableExecuter asyncExecuter,
        IDataFilter dataFilter,
        ICurrentTenant currentTenant)
        : base(asyncExecuter)
    {
        _orderRepository = orderRepository;
        _tenantRepository = tenantRepository;
        _dataFilter = dataFilter;
        _currentTenant = currentTenant;
    }

    public override string Key => "subscription-orders";
    public override ExportProviderDescriptor Descriptor => new(
        "subscription-orders", "订阅订单", "导出订单号、套餐、金额、支付状态与有效期，用于财务对账。",
        supportsDateRange: true, supportsFilterText: true, filterTextLabel: "订单号或套餐名", allowedSides: MultiTenancySides.Both);

    public override async IAsyncEnumerable<Dictionary<string, object?>> ReadAsync(ExportRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Either bound may be null and is then left out of the query; present bounds are
        // inclusive. Ordering by CreationTime and then Id gives every row a fixed position, so
        // Skip/Take pages neither skip nor repeat rows that share a timestamp.
        var (start, end) = NormalizeRange(request);
        var filter = request.FilterText;

        // 按 TenantId 去重拼租户名时复用此集合——否则每行一次按主键查询，
        // 20 万行即 20 万次 DB 往返（N+1），导出近乎挂死。
        var query = (await _orderRepository.GetQueryableAsync())
            .WhereIf(!AbpStringExtensions.IsNullOrWhiteSpace(filter),
                x => x.OrderNo.Contains(filter!) || x.EditionName.Contains(filter!))
            .WhereIf(start.HasValue, x => x.CreationTime >= start!.Value)
            .WhereIf(end.HasValue, x => x.CreationTime <= end!.Value)
            .OrderBy(x => x.CreationTime)
            .ThenBy(x => x.Id);

        var tenantNames = new Dictionary<Guid, string>();
        var emitted = 0;
        const int capRows = 200_000;       // 单次导出行数上限——保护进程内存
        const int readChunkSize = 1000;    // 单次 DB 往返条数——Oracle 普通数组绑定上限为 1000

        // Offset runs 0, 1000, …, 199000, so there are at most 200 pages, which matches the
        // 200,000-row cap.
        for (var offset = 0; offset < capRows; offset += readChunkSize)
        {
            // The host reconciles every tenant's orders, so its reads lift the tenant filter; a
            // tenant keeps it and reads its own. The filter is lifted around each read, as a
            // yield ends the scope of an ambient change.
            List<TenantSubscriptionOrder> chunk;
            using (_currentTenant.IsAvailable ? null : _dataFilter.Disable<IMultiTenant>())
            {
                chunk = await AsyncExecuter.ToListAsync(
                    query.Skip(offset).Take(readChunkSize), cancellationToken);
            }
            // An empty page means the data is exhausted. A short page is emitted, and the next
            // query then returns empty.
            if (chunk.Count == 0) break;

            // Only uncached ids are collected, without duplicates, and orders with no TenantId are
            // skipped. For example, 1000 orders from 3 tenants give one lookup for at most 3 ids.
            // An id whose tenant is not found stays uncached and is asked for again on later
            // pages.
            var missingTenantIds = chunk.Where(x => x.TenantId.HasValue && !tenantNames.ContainsKey(x.TenantId!.Value))
                .Select(x => x.TenantId!.Value)
                .Distinct()
                .ToList();
            if (missingTenantIds.Count > 0)
            {
                // Tenants are the host's records, read as the host's whoever exports.
                List<Tenant> tenants;
                using (_currentTenant.Change(null))
                {
                    tenants = await _tenantRepository.GetListAsync(
                        x => missingTenantIds.Contains(x.Id), cancellationToken: cancellationToken);
                }
                foreach (var tenant in tenants)
                {
                    tenantNames[tenant.Id] = tenant.Name;
                }
            }

            foreach (var entity in chunk)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Keys use ordinal comparison. The tenant column is null when there is no TenantId
                // or no matching tenant.
                yield return new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["订单号"] = entity.OrderNo,
                    ["租户"] = entity.TenantId.HasValue && tenantNames.TryGetValue(entity.TenantId.Value, out var name) ? name : null,
                    ["套餐"] = entity.EditionName,
                    ["月数"] = entity.Months,
                    ["单价"] = entity.UnitPrice,
                    ["订单金额"] = entity.Amount,
                    ["实付金额"] = entity.PaidAmount,
                    ["状态"] = OrderStatusText(entity.Status),
                    ["支付方式"] = entity.PaymentMethod,
                    ["支付时间"] = entity.PaidTime,
                    ["服务开始"] = entity.PeriodStart,
                    ["服务结束"] = entity.PeriodEnd,
                    ["创建时间"] = entity.CreationTime
                };
                // The count rises after each row is yielded. This break ends the page, and the
                // check below ends the whole loop.
                if (++emitted >= capRows) break;
            }
            if (emitted >= capRows) break;
        }
    }

    /// <summary>
    /// Any status not listed falls back to the enum's ToString text.
    /// </summary>
    private static string OrderStatusText(SubscriptionOrderStatus status) => status switch
    {
        SubscriptionOrderStatus.Pending => "待支付",
        SubscriptionOrderStatus.Paid => "已支付",
        SubscriptionOrderStatus.Cancelled => "已取消",
        SubscriptionOrderStatus.Refunded => "已退款",
        _ => status.ToString()
    };
}
