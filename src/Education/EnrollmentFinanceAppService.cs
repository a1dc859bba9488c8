/*
 * Builds the school's enrollment finance reports from orders, payments and refunds, and runs the
 * daily closing. Each report turns its input into a date window through ResolveRange and filters
 * with the same text and status rules. It then runs one grouped query for totals and a second,
 * paged query for the rows, and rounds money to two places with Round2. Overview figures come from
 * the metrics service, while preview and saved closings come from the calculator. Closing dates
 * are first normalized to a past or current day, and GetClosingsAsync only reads closings already
 * saved.
 */
using Microsoft.AspNetCore.Authorization;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using RenraTia.Permissions;

namespace RenraTia.Education;

/// <summary>
/// 报名财务：收费、应收、实收、欠费、退款和每日结账。
/// </summary>
[Authorize(RenraTiaPermissions.EnrollmentOrders.Default)]
public class EnrollmentFinanceAppService : RenraTiaAppService, IEnrollmentFinanceAppService
{
    /// <summary>
    /// Order, payment and refund repositories are the raw sources for the list reports; each report
    /// builds its own query from them.
    /// </summary>
    private readonly IRepository<EnrollmentOrder, Guid> _orderRepository;
    private readonly IRepository<EnrollmentPayment, Guid> _paymentRepository;
    private readonly IRepository<EnrollmentRefund, Guid> _refundRepository;
    /// <summary>
    /// Read only by GetClosingsAsync; closings are saved through the calculator, not through this
    /// repository.
    /// </summary>
    private readonly IRepository<EnrollmentDailyClosing, Guid> _closingRepository;
    /// <summary>
    /// Shared by preview and run so both produce the same snapshot for a given date; only
    /// RunClosingAsync asks it to save.
    /// </summary>
    private readonly EnrollmentDailyClosingCalculator _calculator;
    /// <summary>
    /// Used only by GetOverviewAsync, so the overview totals do not go through the filters the
    /// other reports apply.
    /// </summary>
    private readonly EnrollmentFinanceMetrics _metrics;

    public EnrollmentFinanceAppService(
        IRepository<EnrollmentOrder, Guid> orderRepository,
        IRepository<EnrollmentPayment, Guid> paymentRepository,
        IRepository<EnrollmentRefund, Guid> refundRepository,
        IRepository<EnrollmentDailyClosing, Guid> closingRepository,
        EnrollmentDailyClosingCalculator calculator,
        EnrollmentFinanceMetrics metrics)
    {
        _orderRepository = orderRepository;
        _paymentRepository = paymentRepository;
        _refundRepository = refundRepository;
        _closingRepository = closingRepository;
        _calculator = calculator;
        _metrics = metrics;
    }

    /// <summary>
    /// EndDate is reported as the exclusive end minus one day, so a range resolved to [Mar 1, Mar
    /// 8) shows Mar 7 as its last day.
    /// </summary>
    public virtual async Task<EnrollmentFinanceOverviewDto> GetOverviewAsync(GetEnrollmentFinanceInput input)
    {
        var (start, endExclusive) = ResolveRange(input);
        var metrics = await _metrics.ComputeAsync(start, endExclusive, default);

        return new EnrollmentFinanceOverviewDto
        {
            StartDate = start,
            EndDate = endExclusive.AddDays(-1),
            ReceivableOrderCount = metrics.ReceivableOrderCount,
            ReceivableAmount = metrics.ReceivableAmount,
            PaymentCount = metrics.ReceivedCount,
            ReceivedAmount = metrics.ReceivedAmount,
            ArrearsOrderCount = metrics.ArrearsOrderCount,
            ArrearsAmount = metrics.ArrearsAmount,
            RefundCount = metrics.RefundedCount,
            RefundedAmount = metrics.RefundedAmount,
            NetAmount = metrics.NetAmount
        };
    }

    public virtual async Task<ReceivableReportDto> GetReceivableAsync(GetEnrollmentFinanceInput input)
    {
        var (start, endExclusive) = ResolveRange(input);

        // A local function, so the count/sum query and the paged row query get exactly the same
        // filters; changing one without the other would make TotalCount disagree with the rows.
        IQueryable<EnrollmentOrder> ApplyFilters(IQueryable<EnrollmentOrder> source)
        {
            source = source.Where(EnrollmentFinanceRules.Receivable(start, endExclusive));
            if (input.Status.HasValue)
            {
                // Compares underlying integer values, so the input status enum and the order
                // status enum must keep the same numbering.
                source = source.Where(o => (int)o.Status == (int)input.Status.Value);
            }

            if (!input.FilterText.IsNullOrWhiteSpace())
            {
                var text = input.FilterText.Trim();
                source = source.Where(o => o.OrderNo.Contains(text) || o.StudentName.Contains(text));
            }

            return source;
        }

        var query = ApplyFilters(await _orderRepository.GetQueryableAsync());

        // Grouping every row under one constant key gets count and both sums in a single query; an
        // empty result has no group, so summary is null and the totals below fall back to 0.
        var summary = await AsyncExecuter.FirstOrDefaultAsync(
            query.GroupBy(_ => 1)
                 .Select(g => new
                 {
                     Count = g.Count(),
                     Payable = g.Sum(o => o.PayableAmount),
                     Paid = g.Sum(o => o.PaidAmount)
                 }));

        // The order set is queried again with Items loaded because BuildSummary reads them; rows
        // are newest first and paged by SkipCount and MaxResultCount.
        var items = await AsyncExecuter.ToListAsync(
            ApplyFilters(await _orderRepository.WithDetailsAsync(x => x.Items))
                .OrderByDescending(o => o.CreationTime)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount));

        // Totals are rounded before TotalDue is derived, so payable 100.005 and paid 40 give
        // 100.01 and 40.00, and TotalDue is 60.01.
        var totalPayable = Round2(summary?.Payable ?? 0);
        var totalPaid = Round2(summary?.Paid ?? 0);
        return new ReceivableReportDto
        {
            TotalCount = summary?.Count ?? 0,
            TotalPayable = totalPayable,
            TotalPaid = totalPaid,
            TotalDue = Round2(totalPayable - totalPaid),
            Items = items.Select(o => new ReceivableOrderRowDto
            {
                Id = o.Id,
                OrderNo = o.OrderNo,
                StudentName = o.StudentName,
                Summary = BuildSummary(o),
                PayableAmount = o.PayableAmount,
                PaidAmount = o.PaidAmount,
                DueAmount = Round2(o.PayableAmount - o.PaidAmount),
                Status = o.Status,
                CreationTime = o.CreationTime,
                PaidTime = o.PaidTime
            }).ToList()
        };
    }

    public virtual async Task<ReceivedReportDto> GetReceivedAsync(GetEnrollmentFinanceInput input)
    {
        var (start, endExclusive) = ResolveRange(input);
        // Each payment is joined to its order for the order number and student name; the date
        // window applies to the payment's PaidTime, not to the order's creation time.
        var paymentQuery = await _paymentRepository.GetQueryableAsync();
        var orderQuery = await _orderRepository.GetQueryableAsync();
        var baseQuery = paymentQuery
            .Join(orderQuery, p => p.OrderId, o => o.Id, (p, o) => new { p, o })
            .Where(x => x.p.PaidTime >= start && x.p.PaidTime < endExclusive)
            .Select(x => new { Payment = x.p, x.o.OrderNo, x.o.StudentName });

        if (input.Method.HasValue)
        {
            baseQuery = baseQuery.Where(x => (int)x.Payment.Method == (int)input.Method.Value);
        }

        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var text = input.FilterText.Trim();
            // The transaction id can be null, so it is checked before Contains; text matches on
            // order number, student name or transaction id.
            baseQuery = baseQuery.Where(x =>
                x.OrderNo.Contains(text) ||
                x.StudentName.Contains(text) ||
                (x.Payment.ExternalTransactionId != null && x.Payment.ExternalTransactionId.Contains(text)));
        }

        var summary = await AsyncExecuter.FirstOrDefaultAsync(
            baseQuery.GroupBy(_ => 1)
                     .Select(g => new
                     {
                         Count = g.Count(),
                         Amount = g.Sum(x => x.Payment.Amount)
                     }));

        // Uses the same filtered query as the summary, so the per-method counts add up to
        // TotalCount for the whole window, not just the current page.
        var byMethod = await AsyncExecuter.ToListAsync(
            baseQuery.GroupBy(x => x.Payment.Method)
                     .Select(g => new
                     {
                         Method = g.Key,
                         Count = g.Count(),
                         Amount = g.Sum(x => x.Payment.Amount)
                     }));

        // Rows are ordered by payment time, newest first, and paged after filtering.
        var items = await AsyncExecuter.ToListAsync(
            baseQuery.OrderByDescending(x => x.Payment.PaidTime)
                     .Skip(input.SkipCount)
                     .Take(input.MaxResultCount));

        return new ReceivedReportDto
        {
            TotalCount = summary?.Count ?? 0,
            TotalAmount = Round2(summary?.Amount ?? 0),
            ByMethod = byMethod
                .OrderByDescending(g => g.Amount)
                .Select(g => new PaymentMethodAmountDto
                {
                    Method = g.Method,
                    Count = g.Count,
                    Amount = g.Amount
                }).ToList(),
            Items = items.Select(x => new ReceivedPaymentRowDto
            {
                Id = x.Payment.Id,
                OrderId = x.Payment.OrderId,
                OrderNo = x.OrderNo,
                StudentName = x.StudentName,
                Amount = x.Payment.Amount,
                Method = x.Payment.Method,
                ExternalTransactionId = x.Payment.ExternalTransactionId,
                PaidTime = x.Payment.PaidTime,
                OperatorName = x.Payment.OperatorName,
                Remark = x.Payment.Remark
            }).ToList()
        };
    }

    /// <summary>
    /// Arrears ignore the date window and list every order matching the arrears rule; ageing is
    /// measured from the order's creation time to today.
    /// </summary>
    public virtual async Task<ArrearsReportDto> GetArrearsAsync(GetEnrollmentFinanceInput input)
    {
        var today = Clock.Now.Date;
        var orderQuery = (await _orderRepository.GetQueryableAsync())
            .Where(EnrollmentFinanceRules.Arrears());
        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var text = input.FilterText.Trim();
            orderQuery = orderQuery.Where(o => o.OrderNo.Contains(text) || o.StudentName.Contains(text));
        }

        // Orders created before midnight 30 days ago count as over 30. With today Jan 31 the
        // cut-off is Jan 1 00:00, so an order from Dec 31 counts and one from Jan 1 10:00 does
        // not.
        var over30 = today.AddDays(-30);
        // Over-30 figures come from conditional count and sum in the same single-group query, so
        // one round trip yields both the full and the overdue totals.
        var summary = await AsyncExecuter.FirstOrDefaultAsync(
            orderQuery.GroupBy(_ => 1)
                .Select(g => new
                {
                    Count = g.Count(),
                    Due = g.Sum(o => o.PayableAmount - o.PaidAmount),
                    Over30Count = g.Count(o => o.CreationTime < over30),
                    Over30Due = g.Sum(o => o.CreationTime < over30
                        ? o.PayableAmount - o.PaidAmount
                        : 0)
                }));

        // Oldest orders come first, so the longest-outstanding balances lead the first page.
        var rows = await AsyncExecuter.ToListAsync(
            orderQuery.OrderBy(o => o.CreationTime).Skip(input.SkipCount).Take(input.MaxResultCount));

        return new ArrearsReportDto
        {
            TotalCount = summary?.Count ?? 0,
            TotalDue = Round2(summary?.Due ?? 0),
            Over30Count = summary?.Over30Count ?? 0,
            Over30Amount = Round2(summary?.Over30Due ?? 0),
            Items = rows.Select(o =>
            {
                // Day difference is taken between calendar dates; Math.Max keeps a creation date
                // later than today at 0 days instead of a negative age.
                var agingDays = Math.Max(0, (today - o.CreationTime.Date).Days);
                return new ArrearsOrderRowDto
                {
                    Id = o.Id,
                    OrderNo = o.OrderNo,
                    StudentName = o.StudentName,
                    PayableAmount = o.PayableAmount,
                    PaidAmount = o.PaidAmount,
                    DueAmount = Round2(o.PayableAmount - o.PaidAmount),
                    Status = o.Status,
                    AgingDays = agingDays,
                    AgingBucket = ResolveAgingBucket(agingDays),
                    CreationTime = o.CreationTime,
                    ExpireTime = o.ExpireTime
                };
            }).ToList()
        };
    }

    public virtual async Task<RefundReportDto> GetRefundsAsync(GetEnrollmentFinanceInput input)
    {
        // The refund window is applied to the refund's creation time, and the status filter
        // compares integer values like the order status filter does.
        var (start, endExclusive) = ResolveRange(input);
        var refundQuery = await _refundRepository.GetQueryableAsync();
        var orderQuery = await _orderRepository.GetQueryableAsync();
        var baseQuery = refundQuery
            .Join(orderQuery, r => r.OrderId, o => o.Id, (r, o) => new { r, o })
            .Where(x => x.r.CreationTime >= start && x.r.CreationTime < endExclusive)
            .Select(x => new { Refund = x.r, x.o.OrderNo, x.o.StudentName });

        if (input.RefundStatus.HasValue)
        {
            baseQuery = baseQuery.Where(x => (int)x.Refund.Status == (int)input.RefundStatus.Value);
        }

        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var text = input.FilterText.Trim();
            baseQuery = baseQuery.Where(x =>
                x.Refund.RefundNo.Contains(text) ||
                x.OrderNo.Contains(text) ||
                x.StudentName.Contains(text));
        }

        // TotalAmount sums every refund in the window whatever its status, while RefundedAmount
        // only sums those in Refunded status and PendingCount counts Pending ones.
        var summary = await AsyncExecuter.FirstOrDefaultAsync(
            baseQuery.GroupBy(_ => 1)
                     .Select(g => new
                     {
                         Count = g.Count(),
                         Amount = g.Sum(x => x.Refund.Amount),
                         Refunded = g.Sum(x => (int)x.Refund.Status == (int)EnrollmentRefundStatus.Refunded
                             ? x.Refund.Amount
                             : 0),
                         PendingCount = g.Count(x => (int)x.Refund.Status == (int)EnrollmentRefundStatus.Pending)
                     }));

        var items = await AsyncExecuter.ToListAsync(
            baseQuery.OrderByDescending(x => x.Refund.CreationTime)
                     .Skip(input.SkipCount)
                     .Take(input.MaxResultCount));

        return new RefundReportDto
        {
            TotalCount = summary?.Count ?? 0,
            TotalAmount = Round2(summary?.Amount ?? 0),
            RefundedAmount = Round2(summary?.Refunded ?? 0),
            PendingCount = summary?.PendingCount ?? 0,
            Items = items.Select(x => new RefundReportRowDto
            {
                Id = x.Refund.Id,
                RefundNo = x.Refund.RefundNo,
                OrderNo = x.OrderNo,
                StudentName = x.StudentName,
                Amount = x.Refund.Amount,
                SessionsToRevoke = x.Refund.SessionsToRevoke,
                Status = x.Refund.Status,
                Reason = x.Refund.Reason,
                CreationTime = x.Refund.CreationTime,
                RefundedTime = x.Refund.RefundedTime,
                OperatorName = x.Refund.OperatorName
            }).ToList()
        };
    }

    /// <summary>
    /// Builds the same snapshot as RunClosingAsync but saves nothing, so the result has no Id or
    /// closing time and Persisted is false.
    /// </summary>
    public virtual async Task<EnrollmentDailyClosingDto> PreviewClosingAsync(DateTime date)
    {
        var normalized = NormalizeClosingDate(date);
        var snapshot = await _calculator.BuildAsync(normalized, default);
        return new EnrollmentDailyClosingDto
        {
            ClosingDate = snapshot.ClosingDate,
            OrderCount = snapshot.OrderCount,
            ReceivableAmount = snapshot.ReceivableAmount,
            PaymentCount = snapshot.PaymentCount,
            ReceivedAmount = snapshot.ReceivedAmount,
            RefundCount = snapshot.RefundCount,
            RefundedAmount = snapshot.RefundedAmount,
            NetAmount = snapshot.NetAmount,
            IssueCount = snapshot.IssueCount,
            Status = snapshot.IssueCount == 0
                ? EnrollmentClosingStatus.Balanced
                : EnrollmentClosingStatus.HasIssues,
            Checks = snapshot.Checks.Select(c => new EnrollmentClosingCheckDto
            {
                Code = c.Code,
                Message = c.Message,
                Count = c.Count,
                Amount = c.Amount
            }).ToList(),
            IssueSummary = snapshot.IssueSummary,
            Persisted = false
        };
    }

    /// <summary>
    /// The snapshot is built first and then handed to the calculator together with the current
    /// user's id and name, which are recorded on the saved row.
    /// </summary>
    public virtual async Task<EnrollmentDailyClosingDto> RunClosingAsync(DateTime date)
    {
        var normalized = NormalizeClosingDate(date);
        var snapshot = await _calculator.BuildAsync(normalized, default);
        var row = await _calculator.CloseAsync(
            snapshot,
            CurrentUser.Id,
            CurrentUser.UserName,
            default);

        // Figures and status are read from the returned row, but the check list is taken from the
        // in-memory snapshot.
        return new EnrollmentDailyClosingDto
        {
            Id = row.Id,
            ClosingDate = row.ClosingDate,
            OrderCount = row.OrderCount,
            ReceivableAmount = row.ReceivableAmount,
            PaymentCount = row.PaymentCount,
            ReceivedAmount = row.ReceivedAmount,
            RefundCount = row.RefundCount,
            RefundedAmount = row.RefundedAmount,
            NetAmount = row.NetAmount,
            IssueCount = row.IssueCount,
            Status = row.Status,
            Checks = snapshot.Checks.Select(c => new EnrollmentClosingCheckDto
            {
                Code = c.Code,
                Message = c.Message,
                Count = c.Count,
                Amount = c.Amount
            }).ToList(),
            IssueSummary = row.IssueSummary,
            ClosedTime = row.ClosedTime,
            ClosedByName = row.ClosedByName,
            Persisted = true
        };
    }

    /// <summary>
    /// Returns saved closings only, newest date first; the check lists are not part of these rows.
    /// </summary>
    public virtual async Task<System.Collections.Generic.List<EnrollmentDailyClosingDto>> GetClosingsAsync(
        DateTime? startDate,
        DateTime? endDate,
        int maxResultCount = 30)
    {
        var today = Clock.Now.Date;
        // Missing bounds default to the 30 days before today through today, with times dropped so
        // each date covers its whole day.
        var start = (startDate ?? today.AddDays(-30)).Date;
        var end = (endDate ?? today).Date;
        var endExclusive = end.AddDays(1);
        // A reversed range is swapped instead of returning nothing: start Mar 10 and end Mar 5
        // give endExclusive Mar 6, which becomes start Mar 5 and endExclusive Mar 11, covering Mar
        // 5 to 10.
        if (endExclusive <= start)
        {
            (start, endExclusive) = (endExclusive.AddDays(-1), start.AddDays(1));
        }

        // The half-open comparison keeps the whole end day, and the row limit is clamped to 1
        // through 180, so 0 or a negative value still returns one row.
        var query = (await _closingRepository.GetQueryableAsync())
            .Where(x => x.ClosingDate >= start && x.ClosingDate < endExclusive)
            .OrderByDescending(x => x.ClosingDate)
            .Take(Math.Clamp(maxResultCount, 1, 180));

        var rows = await AsyncExecuter.ToListAsync(query);
        return rows.Select(x => new EnrollmentDailyClosingDto
        {
            Id = x.Id,
            ClosingDate = x.ClosingDate,
            OrderCount = x.OrderCount,
            ReceivableAmount = x.ReceivableAmount,
            PaymentCount = x.PaymentCount,
            ReceivedAmount = x.ReceivedAmount,
            RefundCount = x.RefundCount,
            RefundedAmount = x.RefundedAmount,
            NetAmount = x.NetAmount,
            IssueCount = x.IssueCount,
            Status = x.Status,
            IssueSummary = x.IssueSummary,
            ClosedTime = x.ClosedTime,
            ClosedByName = x.ClosedByName,
            Persisted = true
        }).ToList();
    }

    /// <summary>
    /// Every date-windowed report goes through here, so they share one rule for defaulting and
    /// ordering the start and exclusive end against the current clock.
    /// </summary>
    private (DateTime Start, DateTime EndExclusive) ResolveRange(GetEnrollmentFinanceInput input)
        => EnrollmentFinanceRange.Resolve(input.StartDate, input.EndDate, Clock.Now);

    /// <summary>
    /// An unset date (DateTime default) means today, the time of day is dropped, and a future date
    /// is pulled back to today, so a closing always targets a day that has started.
    /// </summary>
    private DateTime NormalizeClosingDate(DateTime date)
    {
        var today = Clock.Now.Date;
        if (date == default) return today;
        var normalized = date.Date;
        return normalized > today ? today : normalized;
    }

    /// <summary>
    /// Rounds half away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35, where banker's
    /// rounding would give 2.34.
    /// </summary>
    private static decimal Round2(decimal value)
        => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Needs the order's Items loaded. Lines with sessions render as class name and count, others
    /// as class name with the billing type in full-width parentheses, joined by the Chinese
    /// enumeration comma; an order without items shows "-".
    /// </summary>
    private static string BuildSummary(EnrollmentOrder order)
    {
        if (order.Items.Count == 0) return "-";
        return string.Join("、", order.Items.Select(i =>
            i.Sessions > 0
                ? $"{i.ClassName}×{i.Sessions}"
                : $"{i.ClassName}（{i.BillingType}）"));
    }

    /// <summary>
    /// Upper bounds are inclusive: 7 days falls in 0-7, 30 in 8-30, 90 in 31-90 and 91 in 90+.
    /// </summary>
    private static string ResolveAgingBucket(int days)
    {
        if (days <= 7) return "0-7";
        if (days <= 30) return "8-30";
        if (days <= 90) return "31-90";
        return "90+";
    }
}
