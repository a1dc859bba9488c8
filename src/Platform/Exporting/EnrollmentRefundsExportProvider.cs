/*
 * Streams refund rows for refunds created inside the requested range, each joined to its
 * enrollment order, as column-name-to-value dictionaries for an export. ReadAsync builds one query
 * from the refund and order repositories and narrows it by creation time and optional filter text.
 * It then sorts the query and pulls it in fixed-size pages through the base class's async
 * executer, yielding rows as each page arrives. A running row count and page offset stop output at
 * 200,000 rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using RenraTia.Education;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.Timing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Exporting;

/// <summary>
/// 退款明细导出：区间内提交的退款单（CreationTime），
/// 金额、回收课次、审批与到账状态、到账时间。
/// </summary>
public class EnrollmentRefundsExportProvider : EnrollmentFinanceExportProviderBase
{
    private readonly IRepository<EnrollmentRefund, Guid> _refundRepository;

    public EnrollmentRefundsExportProvider(
        IRepository<EnrollmentOrder, Guid> orderRepository,
        IRepository<EnrollmentRefund, Guid> refundRepository,
        IClock clock,
        IAsyncQueryableExecuter asyncExecuter)
        : base(orderRepository, clock, asyncExecuter)
    {
        _refundRepository = refundRepository;
    }

    public override string Key => "enrollment-refunds";

    public override ExportProviderDescriptor Descriptor => new(
        Key,
        "财务-退款明细",
        "区间内提交的退款单：金额、回收课次、审批与到账状态、到账时间。默认导出当月。",
        supportsDateRange: true,
        supportsFilterText: true,
        filterTextLabel: "退款单号、订单号或学员姓名",
        allowedSides: MultiTenancySides.Tenant);

    /// <summary>
    /// Maps each refund status to its display label; any value not listed falls back to the enum
    /// name, so an unlisted status still exports instead of throwing.
    /// </summary>
    private static string RefundStatusText(EnrollmentRefundStatus status) => status switch
    {
        EnrollmentRefundStatus.Pending => "待审批",
        EnrollmentRefundStatus.Approved => "审批通过待退款",
        EnrollmentRefundStatus.Refunded => "已到账",
        EnrollmentRefundStatus.Failed => "退款失败",
        EnrollmentRefundStatus.Rejected => "已驳回",
        _ => status.ToString()
    };

    public override async IAsyncEnumerable<Dictionary<string, object?>> ReadAsync(
        ExportRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A disabled provider ends the stream with no rows rather than failing.
        if (!Enabled)
        {
            yield break;
        }

        var (start, endExclusive) = ResolveRange(request);
        var filter = request.FilterText;

        var baseQuery = await _refundRepository.GetQueryableAsync();
        var orders = await OrderRepository.GetQueryableAsync();
        // This is an inner join, so a refund whose OrderId matches no order is left out. The range
        // is half-open: a refund created exactly at endExclusive is excluded.
        var query = baseQuery
            .Join(orders, x => x.OrderId, o => o.Id, (r, o) => new { r, o })
            .Where(x => x.r.CreationTime >= start && x.r.CreationTime < endExclusive);

        if (!string.IsNullOrWhiteSpace(filter))
        {
            // The text may appear anywhere in any of the three fields; whitespace-only filter text
            // counts as no filter.
            query = query.Where(x =>
                x.r.RefundNo.Contains(filter) ||
                x.o.OrderNo.Contains(filter) ||
                x.o.StudentName.Contains(filter));
        }

        // Sorting by creation time and then Id gives a total order, so consecutive Skip/Take pages
        // neither repeat nor drop rows when two refunds share a timestamp.
        var projected = query
            .Select(x => new { x.r, x.o.OrderNo, x.o.StudentName })
            .OrderBy(x => x.r.CreationTime)
            .ThenBy(x => x.r.Id);

        var skip = 0;
        const int pageSize = 1000;
        var total = 0;
        while (skip < MaxRows)
        {
            // Each page is a separate query; for example, the third pass runs with skip 2000 and
            // take 1000.
            var page = await AsyncExecuter.ToListAsync(projected.Skip(skip).Take(pageSize), cancellationToken);
            if (page.Count == 0)
            {
                yield break;
            }

            foreach (var row in page)
            {
                // Cancellation is honoured between rows of an already-fetched page, not only at
                // the next query.
                cancellationToken.ThrowIfCancellationRequested();
                yield return new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["退款单号"] = row.r.RefundNo,
                    ["订单号"] = row.OrderNo,
                    ["学员"] = row.StudentName,
                    ["退款金额"] = row.r.Amount,
                    ["回收课次"] = row.r.SessionsToRevoke,
                    ["状态"] = RefundStatusText(row.r.Status),
                    ["是否到账"] = row.r.Status == EnrollmentRefundStatus.Refunded ? "是" : "否",
                    ["退款原因"] = Text(row.r.Reason, 500),
                    ["申请时间"] = row.r.CreationTime,
                    ["到账时间"] = row.r.RefundedTime,
                    ["经办人"] = row.r.OperatorName
                };

                // The 200,000th row is still returned before the stream ends.
                if (++total >= MaxRows)
                {
                    yield break;
                }
            }

            skip += pageSize;
        }
    }
}
