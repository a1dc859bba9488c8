/*
 * Streams payment rows for an export. Each payment is joined to its order to get the order number
 * and student name, and only payments whose paid time falls inside the resolved range are kept. An
 * optional text filter narrows the rows, which are sorted by paid time and then id. The query is
 * read in fixed batches, and each row becomes a dictionary keyed by column name. Reading stops on
 * an empty batch or at the row cap.
 */
using RenraTia.Education;
using RenraTia.Permissions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Exporting;

/// <summary>“实收流水”导出（财务中心）：区间内所有收款记录——收款时间 / 方式 / 外部交易号 / 经办人。</summary>
public class EnrollmentReceivedExportProvider : EnrollmentFinanceExportProviderBase
{
    private readonly IRepository<EnrollmentPayment, Guid> _paymentRepository;

    public EnrollmentReceivedExportProvider(
        IRepository<EnrollmentOrder, Guid> orderRepository,
        IRepository<EnrollmentPayment, Guid> paymentRepository,
        IClock clock,
        IAsyncQueryableExecuter asyncExecuter)
        : base(orderRepository, clock, asyncExecuter)
    {
        _paymentRepository = paymentRepository;
    }

    public override string Key => "enrollment-received";

    public override ExportProviderDescriptor Descriptor => new(
        "enrollment-received",
        "财务-实收流水",
        "区间内所有收款记录（含部分付款）：收款时间、方式、外部交易号、经办人。默认导出当月。",
        true,
        true,
        "订单号、学员或交易号",
        MultiTenancySides.Tenant,
        null);

    public override async IAsyncEnumerable<Dictionary<string, object?>> ReadAsync(
        ExportRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // When disabled, the sequence is empty and no query is run.
        if (!Enabled)
        {
            yield break;
        }

        // The range is half-open, so a payment paid exactly at endExclusive is left out.
        var (start, endExclusive) = ResolveRange(request);
        var filter = request.FilterText;
        var payments = await _paymentRepository.GetQueryableAsync();
        var orders = await OrderRepository.GetQueryableAsync();

        // 仅按收款时间筛选（不因支付单状态隐藏）。
        var paymentQuery = payments.Join(orders, p => p.OrderId, o => o.Id, (p, o) => new { p, o })
            .Where(x => x.p.PaidTime >= start && x.p.PaidTime < endExclusive)
            .Select(x => new { Payment = x.p, OrderNo = x.o.OrderNo, StudentName = x.o.StudentName });

        // A null external transaction id is tested before Contains, so such payments can still
        // match on order number or student name.
        if (!filter.IsNullOrWhiteSpace())
        {
            paymentQuery = paymentQuery.Where(x => x.OrderNo.Contains(filter!) || x.StudentName.Contains(filter!)
                || (x.Payment.ExternalTransactionId != null && x.Payment.ExternalTransactionId.Contains(filter!)));
        }

        // Id breaks ties between equal paid times, giving a stable order so Skip/Take pages
        // neither repeat nor drop payments.
        paymentQuery = paymentQuery.OrderBy(x => x.Payment.PaidTime).ThenBy(x => x.Payment.Id);

        const int batchSize = 1000;
        const int maxRows = 200000;
        var count = 0;
        // With these constants at most 200 batch queries run: 200000 / 1000.
        for (var offset = 0; offset < maxRows; offset += batchSize)
        {
            var rows = await AsyncExecuter.ToListAsync(
                paymentQuery.Skip(offset).Take(batchSize),
                cancellationToken);
            // An empty batch means the offset has passed the last matching payment.
            if (rows.Count == 0)
            {
                yield break;
            }

            foreach (var x in rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var p = x.Payment;
                yield return new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["收款时间"] = p.PaidTime,
                    ["订单号"] = x.OrderNo,
                    ["学员"] = x.StudentName,
                    ["收款金额"] = p.Amount,
                    ["收款方式"] = PayMethodText(p.Method),
                    ["外部交易号"] = p.ExternalTransactionId,
                    ["经办人"] = p.OperatorName,
                    ["备注"] = Text(p.Remark, 500),
                };
                // Counting each yielded row stops output at exactly 200000, even partway through a
                // batch.
                if (++count >= maxRows)
                {
                    yield break;
                }
            }
        }
    }
}
