/*
 * Streams one string-keyed row per enrollment order. ReadAsync takes its period from the base
 * class's ResolveRange, builds one ordered query over orders and their items, then pages through
 * it 1000 at a time. Each order becomes a row of amounts, arrears, an item summary, status text
 * and dates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using RenraTia.Education;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Exporting;

/// <summary>
/// 财务-应收明细导出：区间内新建且未关闭的报读订单；应收、实收、欠费与课次明细。
/// 默认导出当月，FilterText 按订单号/学员关键字检索。
/// </summary>
public class EnrollmentReceivablesExportProvider : EnrollmentFinanceExportProviderBase
{
    public EnrollmentReceivablesExportProvider(
        IRepository<EnrollmentOrder, Guid> orderRepository,
        IClock clock,
        IAsyncQueryableExecuter asyncExecuter)
        : base(orderRepository, clock, asyncExecuter)
    {
    }

    public override string Key => "enrollment-receivables";

    public override ExportProviderDescriptor Descriptor =>
        new("enrollment-receivables", "财务-应收明细",
            "区间内新建且未关闭的报读订单：应收、实收、欠费与课次明细。默认导出当月。",
            supportsDateRange: true, supportsFilterText: true, filterTextLabel: "订单号或学员姓名",
            allowedSides: MultiTenancySides.Tenant);

    public override async IAsyncEnumerable<Dictionary<string, object>> ReadAsync(
        ExportRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // When disabled, the export is empty rather than failing.
        if (!Enabled)
        {
            yield break;
        }

        // The end bound is exclusive, so an order created exactly at endExclusive belongs to the
        // next period.
        var (start, endExclusive) = ResolveRange(request);
        var filter = request.FilterText;

        var queryable = await OrderRepository.WithDetailsAsync(x => x.Items);

        // Ordering by Id after CreationTime fixes the order of equal timestamps, so Skip/Take
        // pages neither skip nor repeat orders.
        var query = queryable
            .Where(o => o.CreationTime >= start && o.CreationTime < endExclusive)
            .Where(o => o.Status != EnrollmentOrderStatus.Closed)
            .WhereIf(!filter.IsNullOrWhiteSpace(),
                o => o.OrderNo.Contains(filter!) || o.StudentName.Contains(filter!))
            .OrderBy(o => o.CreationTime)
            .ThenBy(o => o.Id);

        const int batchSize = 1000;
        const int maxRows = 200000;
        var emitted = 0;
        // With batchSize 1000 and maxRows 200000, at most 200 page queries run.
        for (var skip = 0; skip < maxRows; skip += batchSize)
        {
            var batch = await AsyncExecuter.ToListAsync(
                query.Skip(skip).Take(batchSize), cancellationToken);
            // An empty page means every matching order has been read.
            if (batch.Count == 0)
            {
                yield break;
            }

            foreach (var o in batch)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Sessions 12 reads as the class name plus ×12; zero or fewer shows the billing
                // type. Arrears rounds half away from zero, so 100.005 becomes 100.01, and
                // overpayment is negative.
                yield return new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["订单号"] = o.OrderNo,
                    ["学员"] = o.StudentName,
                    ["课次明细"] = o.Items.Count == 0
                        ? "-"
                        : string.Join("、", o.Items.Select(i => i.Sessions > 0
                            ? $"{i.ClassName}×{i.Sessions}"
                            : $"{i.ClassName}（{i.BillingType}）")),
                    ["应收金额"] = o.PayableAmount,
                    ["实收金额"] = o.PaidAmount,
                    ["欠费金额"] = decimal.Round(o.PayableAmount - o.PaidAmount, 2, MidpointRounding.AwayFromZero),
                    ["状态"] = OrderStatusText(o.Status),
                    ["下单时间"] = o.CreationTime,
                    ["缴清时间"] = o.PaidTime,
                    ["过期时间"] = o.ExpireTime
                };
                // Counting after each yield returns exactly maxRows rows even when the cap falls
                // mid-batch.
                if (++emitted >= maxRows)
                {
                    yield break;
                }
            }
        }
    }
}
