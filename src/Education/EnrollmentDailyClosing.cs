/*
 * Builds one day's enrollment financial close. BuildAsync loads the day's orders, payments and
 * refunds, totals receivable, received and refunded amounts, and runs five discrepancy checks that
 * only record issues and change no data. CloseAsync then stores the resulting snapshot as the
 * day's closing record. If a record for that date already exists, it is refreshed in place;
 * otherwise a new one is inserted. Every money figure passes through Round, so totals and
 * differences carry two decimals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Education;

/// <summary>
/// 日结差异检查项。
/// </summary>
public record EnrollmentClosingCheck(string Code, string Message, int Count, decimal Amount);

/// <summary>
/// 日结快照：某自然日的应收 / 实收 / 退款合计与差异明细。
/// </summary>
public class EnrollmentClosingSnapshot
{
    /// <summary>
    /// Set to midnight of the closed day; CloseAsync uses this exact value as the key to find an
    /// existing closing record.
    /// </summary>
    public DateTime ClosingDate { get; init; }

    /// <summary>
    /// Counts only orders created on the day and not Closed; orders pulled in solely by a same-day
    /// PaidTime are left out.
    /// </summary>
    public int OrderCount { get; init; }
    public decimal ReceivableAmount { get; init; }

    public int PaymentCount { get; init; }
    public decimal ReceivedAmount { get; init; }

    public int RefundCount { get; init; }
    public decimal RefundedAmount { get; init; }

    /// <summary>
    /// Worked example: received 500 and refunded 120 gives 380. CloseAsync does not pass this value
    /// on when saving.
    /// </summary>
    public decimal NetAmount => ReceivedAmount - RefundedAmount;

    public List<EnrollmentClosingCheck> Checks { get; init; } = new();
    /// <summary>
    /// Counts kinds of check, not affected records: three mismatched orders under one check still
    /// count as 1.
    /// </summary>
    public int IssueCount => Checks.Count;
    /// <summary>
    /// Null when there are no checks; otherwise one "[Code] Message" line per check, joined with
    /// newlines.
    /// </summary>
    public string? IssueSummary => Checks.Count == 0 ? null : string.Join("\n", Checks.Select(x => $"[{x.Code}] {x.Message}"));
}

/// <summary>
/// 日结计算器：把明细按规则汇总；差异只可登记和解释，不静默改数据。
/// </summary>
public class EnrollmentDailyClosingCalculator : ITransientDependency
{
    private readonly IRepository<EnrollmentOrder, Guid> _orderRepository;
    private readonly IRepository<EnrollmentPayment, Guid> _paymentRepository;
    private readonly IRepository<EnrollmentRefund, Guid> _refundRepository;
    private readonly IRepository<EnrollmentDailyClosing, Guid> _closingRepository;
    private readonly IAsyncQueryableExecuter _asyncExecuter;
    private readonly IGuidGenerator _guidGenerator;
    private readonly ICurrentTenant _currentTenant;
    private readonly IClock _clock;
    private readonly ILogger<EnrollmentDailyClosingCalculator> _logger;

    public EnrollmentDailyClosingCalculator(
        IRepository<EnrollmentOrder, Guid> orderRepository,
        IRepository<EnrollmentPayment, Guid> paymentRepository,
        IRepository<EnrollmentRefund, Guid> refundRepository,
        IRepository<EnrollmentDailyClosing, Guid> closingRepository,
        IAsyncQueryableExecuter asyncExecuter,
        IGuidGenerator guidGenerator,
        ICurrentTenant currentTenant,
        IClock clock,
        ILogger<EnrollmentDailyClosingCalculator> logger)
    {
        _orderRepository = orderRepository;
        _paymentRepository = paymentRepository;
        _refundRepository = refundRepository;
        _closingRepository = closingRepository;
        _asyncExecuter = asyncExecuter;
        _guidGenerator = guidGenerator;
        _currentTenant = currentTenant;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>构建某天的日结快照。</summary>
    public async Task<EnrollmentClosingSnapshot> BuildAsync(DateTime date, CancellationToken cancellationToken = default)
    {
        // Dropping the time part makes any timestamp on the day map to the same half-open range
        // from midnight up to, but not including, the next midnight.
        var dayStart = date.Date;
        var dayEnd = dayStart.AddDays(1);

        // 当天下单或当天发生收款的订单（收款可能发生在别的天）。
        var orderQuery = await _orderRepository.WithDetailsAsync(
            x => x.Items,
            x => x.Payments);
        // Payments are eager-loaded with each order, so the checks below see all of an order's
        // payments, not only those on this day.
        var dayOrders = await _asyncExecuter.ToListAsync(
            orderQuery.Where(o => (o.CreationTime >= dayStart && o.CreationTime < dayEnd)
                                  || (o.PaidTime != null && o.PaidTime >= dayStart && o.PaidTime < dayEnd)),
            cancellationToken);
        // The wider dayOrders set feeds the checks; only this created-today subset feeds the
        // totals.
        var createdToday = dayOrders.Where(o => o.CreationTime >= dayStart && o.CreationTime < dayEnd).ToList();
        var effectiveOrders = createdToday.Where(o => o.Status != EnrollmentOrderStatus.Closed).ToList();

        // Payments and refunds come from the shared finance rules over the same range, independent
        // of the order set, so received money can belong to orders created on other days.
        var dayPayments = await _paymentRepository.GetListAsync(EnrollmentFinanceRules.Received(dayStart, dayEnd), cancellationToken: cancellationToken);
        var dayRefunds = await _refundRepository.GetListAsync(EnrollmentFinanceRules.RefundSettled(dayStart, dayEnd), cancellationToken: cancellationToken);

        var checks = new List<EnrollmentClosingCheck>();

        // 1）渠道交易号重复：可能是重复回调 / 重复提交被漏掉。
        var duplicateTransactions = dayPayments
            .Where(p => !p.ExternalTransactionId.IsNullOrWhiteSpace())
            .GroupBy(p => p.ExternalTransactionId!)
            .Where(g => g.Count() > 1)
            .ToList();
        if (duplicateTransactions.Count > 0)
        {
            checks.Add(new EnrollmentClosingCheck(
                "DuplicateTransaction",
                $"渠道交易号重复 {duplicateTransactions.Count} 组（{string.Join("、", duplicateTransactions.Select(g => g.Key).Take(5))}）",
                duplicateTransactions.Sum(g => g.Count()),
                Round(duplicateTransactions.Sum(g => g.Sum(p => p.Amount) - g.First().Amount))));
        }

        // With no orders there is nothing to cross-check; this also avoids running the refund
        // query with an empty id list.
        if (dayOrders.Count > 0)
        {
            var orderIds = dayOrders.Select(o => o.Id).ToList();
            // Loads every refund of these orders regardless of day or status; the refund check
            // keeps only Succeeded ones.
            var allRefundsOfOrders = await _refundRepository.GetListAsync(r => orderIds.Contains(r.OrderId), cancellationToken: cancellationToken);

            // 2）订单已记实收但没有任何收款流水。
            var paidButNoPayment = dayOrders.Where(o => o.PaidAmount > 0m && o.Payments.Count == 0).ToList();
            if (paidButNoPayment.Count > 0)
            {
                checks.Add(new EnrollmentClosingCheck(
                    "MissingPayment",
                    $"有实收但无收款流水 {paidButNoPayment.Count} 单",
                    paidButNoPayment.Count,
                    Round(paidButNoPayment.Sum(o => o.PaidAmount))));
            }

            // 3）订单实收与流水合计不符。
            var paymentMismatches = dayOrders
                .Where(o => o.Payments.Count > 0)
                .Select(o => new
                {
                    Order = o,
                    PaymentSum = Round(o.Payments.Sum(p => p.Amount)),
                    Diff = Round(o.PaidAmount - o.Payments.Sum(p => p.Amount))
                })
                .Where(x => Math.Abs(x.Diff) > 0.009m)
                .ToList();
            if (paymentMismatches.Count > 0)
            {
                checks.Add(new EnrollmentClosingCheck(
                    "PaymentMismatch",
                    $"订单实收与流水合计不符 {paymentMismatches.Count} 单（{string.Join("、", paymentMismatches.Select(x => $"{x.Order.OrderNo} 差异 {x.Diff:0.00}").Take(5))}）",
                    paymentMismatches.Count,
                    Round(paymentMismatches.Sum(x => Math.Abs(x.Diff)))));
            }

            // 4）订单已退金额与退款单合计不符。
            var refundMismatches = dayOrders
                .Select(o => new
                {
                    Order = o,
                    RefundSum = Round(allRefundsOfOrders
                        .Where(r => r.OrderId == o.Id && r.Status == EnrollmentRefundStatus.Succeeded)
                        .Sum(r => r.Amount)),
                    Diff = Round(o.RefundedAmount - allRefundsOfOrders
                        .Where(r => r.OrderId == o.Id && r.Status == EnrollmentRefundStatus.Succeeded)
                        .Sum(r => r.Amount))
                })
                .Where(x => Math.Abs(x.Diff) > 0.009m)
                .ToList();
            if (refundMismatches.Count > 0)
            {
                checks.Add(new EnrollmentClosingCheck(
                    "RefundMismatch",
                    $"订单已退金额与退款单不符 {refundMismatches.Count} 单（{string.Join("、", refundMismatches.Select(x => $"{x.Order.OrderNo} 差异 {x.Diff:0.00}").Take(5))}）",
                    refundMismatches.Count,
                    Round(refundMismatches.Sum(x => Math.Abs(x.Diff)))));
            }

            // 5）已关闭订单存在收款。
            var closedWithPayment = dayOrders
                .Where(o => o.Status == EnrollmentOrderStatus.Closed && o.Payments.Count > 0)
                .ToList();
            if (closedWithPayment.Count > 0)
            {
                checks.Add(new EnrollmentClosingCheck(
                    "ClosedWithPayment",
                    $"已关闭订单存在收款 {closedWithPayment.Count} 单（{string.Join("、", closedWithPayment.Select(o => o.OrderNo).Take(5))}）",
                    closedWithPayment.Count,
                    Round(closedWithPayment.Sum(o => o.Payments.Sum(p => p.Amount)))));
            }
        }

        // Totals come from the separate sets built above: non-closed orders created today,
        // payments by the received rule, and refunds by the settled rule.
        var snapshot = new EnrollmentClosingSnapshot
        {
            ClosingDate = dayStart,
            OrderCount = effectiveOrders.Count,
            ReceivableAmount = Round(effectiveOrders.Sum(o => o.PayableAmount)),
            PaymentCount = dayPayments.Count,
            ReceivedAmount = Round(dayPayments.Sum(p => p.Amount)),
            RefundCount = dayRefunds.Count,
            RefundedAmount = Round(dayRefunds.Sum(r => r.Amount)),
            Checks = checks
        };

        _logger.LogInformation(
            "日结计算 {Date}：应收 {Receivable}、实收 {Received}、退款 {Refunded}、差异 {Issue} 项",
            dayStart, snapshot.ReceivableAmount, snapshot.ReceivedAmount, snapshot.RefundedAmount, snapshot.IssueCount);

        return snapshot;
    }

    /// <summary>生成 / 重算某天的日结快照；重算会覆盖原日结。</summary>
    public async Task<EnrollmentDailyClosing> CloseAsync(
        EnrollmentClosingSnapshot snapshot,
        Guid? operatorId,
        string? operatorName,
        CancellationToken cancellationToken = default)
    {
        var now = _clock.Now;
        // Matches on the exact midnight value stored as ClosingDate; if several rows match, only
        // the first is refreshed.
        var existingList = await _closingRepository.GetListAsync(x => x.ClosingDate == snapshot.ClosingDate, cancellationToken: cancellationToken);
        var existing = existingList.FirstOrDefault();

        if (existing != null)
        {
            // Recalculating overwrites all stored totals and the issue summary, and records the
            // new time and operator instead of keeping the earlier run.
            existing.Refresh(
                snapshot.OrderCount,
                snapshot.ReceivableAmount,
                snapshot.PaymentCount,
                snapshot.ReceivedAmount,
                snapshot.RefundCount,
                snapshot.RefundedAmount,
                snapshot.IssueCount,
                snapshot.IssueSummary,
                now,
                operatorId,
                operatorName);
            // autoSave writes the change at once, so the refreshed record is persisted before it
            // is returned.
            await _closingRepository.UpdateAsync(existing, autoSave: true, cancellationToken: cancellationToken);
            return existing;
        }

        // A new record takes a generated id and the current tenant id, which may be null outside a
        // tenant.
        var closing = new EnrollmentDailyClosing(
            _guidGenerator.Create(),
            _currentTenant.Id,
            snapshot.ClosingDate,
            snapshot.OrderCount,
            snapshot.ReceivableAmount,
            snapshot.PaymentCount,
            snapshot.ReceivedAmount,
            snapshot.RefundCount,
            snapshot.RefundedAmount,
            snapshot.IssueCount,
            snapshot.IssueSummary,
            now,
            operatorId,
            operatorName);
        await _closingRepository.InsertAsync(closing, autoSave: true, cancellationToken: cancellationToken);
        return closing;
    }

    /// <summary>
    /// Keeps two decimals and rounds midpoints away from zero: 2.345 becomes 2.35 and -2.345
    /// becomes -2.35.
    /// </summary>
    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
