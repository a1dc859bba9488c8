/*
 * Streams one row per enrollment order that still owes money for the "enrollment-arrears" export.
 * ReadAsync keeps pending or partly paid orders whose payable amount exceeds the paid amount, and
 * can narrow them by a keyword found in the order number or student name. Rows are read in pages
 * of 1000, ordered by creation time and then id. Each row carries the amounts, the rounded
 * balance, the days since ordering and an age band, and output stops at an empty page or after
 * 200000 rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using RenraTia.Education;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Exporting;

/// <summary>欠费明细（订单快照）：状态=待支付/部分支付 且 欠费&gt;0 的订单，含账龄天数与分桶。不按日期区间过滤。</summary>
public class EnrollmentArrearsExportProvider : EnrollmentFinanceExportProviderBase
{
    public EnrollmentArrearsExportProvider(
        IRepository<EnrollmentOrder, Guid> orderRepository,
        IClock clock,
        IAsyncQueryableExecuter asyncExecuter)
        : base(orderRepository, clock, asyncExecuter)
    {
    }

    public override string Key => "enrollment-arrears";

    /// <summary>
    /// HasDateRange is false because ReadAsync reads only FilterText from the request and never
    /// applies dates.
    /// </summary>
    public override ExportProviderDescriptor Descriptor => new(
        key: Key,
        displayName: "财务-欠费明细",
        description: "当前仍欠费的订单快照（待支付/部分支付且欠费>0），含账龄天数与分桶。欠费为实时状态，不按日期区间过滤。",
        supportsDateRange: false,
        supportsFilterText: true,
        filterTextLabel: "订单号或学员姓名",
        allowedSides: MultiTenancySides.Tenant);

    public override async IAsyncEnumerable<Dictionary<string, object>> ReadAsync(
        ExportRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // When Enabled is false, the sequence ends without yielding any rows.
        if (!Enabled)
        {
            yield break;
        }

        // Taken once, so every row measures its age against the same day.
        var today = Clock.Now.Date;
        var filter = request.FilterText;

        // 开放子集：仍欠费的订单（待支付 OR 部分支付）且实际欠费 > 0。
        IQueryable<EnrollmentOrder> query = (await OrderRepository.GetQueryableAsync())
            .Where(o =>
                (o.Status == EnrollmentOrderStatus.PendingPayment || o.Status == EnrollmentOrderStatus.PartiallyPaid) &&
                o.PayableAmount > o.PaidAmount);

        // Ordering by CreationTime and then Id gives a fixed order, so consecutive Skip/Take pages
        // neither repeat nor skip rows.
        query = query
            .WhereIf(!filter.IsNullOrWhiteSpace(), o => o.OrderNo.Contains(filter) || o.StudentName.Contains(filter))
            .OrderBy(o => o.CreationTime)
            .ThenBy(o => o.Id);

        const int pageSize = 1000;
        var emitted = 0;

        for (var skip = 0; skip < MaxRows; skip += pageSize)
        {
            // 与其它报表对齐：ToListAsync(queryable, ct)，避免内部 ToListAsync(CancellationToken) 二义性编译错误。
            var page = await AsyncExecuter.ToListAsync(
                query.Skip(skip).Take(pageSize),
                cancellationToken);
            if (page.Count == 0)
            {
                yield break;
            }

            foreach (var o in page)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // 账龄：以创建时间为起点计天（本金周期无独立欠费到期字段，用保守的账龄起算）。
                var days = Math.Max(0, (today - o.CreationTime.Date).Days);
                var bucket = days <= 7
                    ? "0-7"
                    : days <= 30
                        ? "8-30"
                        : days <= 90
                            ? "31-90"
                            : "90+";

                yield return new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["订单号"] = o.OrderNo,
                    ["学员"] = o.StudentName,
                    ["应收金额"] = o.PayableAmount,
                    ["已收金额"] = o.PaidAmount,
                    ["欠费金额"] = Math.Round(o.PayableAmount - o.PaidAmount, 2, MidpointRounding.AwayFromZero),
                    ["账龄(天)"] = days,
                    ["账龄区间"] = bucket,
                    ["状态"] = OrderStatusText(o.Status),
                    ["下单时间"] = o.CreationTime,
                    ["过期时间"] = o.ExpireTime,
                };

                // The counter spans all pages, so the 200000-row cap applies to the whole export,
                // not to each page.
                if (++emitted >= MaxRows)
                {
                    yield break;
                }
            }
        }
    }
}
