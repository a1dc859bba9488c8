/*
 * Serves billing reconciliation for callers holding the RenraTia.BillingReconciliation policy: a
 * period overview, a paged order list, an Excel export and monthly billing statements. Every
 * period-based call first goes through NormalizePeriod, which turns optional inclusive start and
 * end dates into a half-open range handed to ReconciliationReadQueries. Amounts are rounded to two
 * decimals, and shares are percentages of the total paid amount. Tenant names are filled in
 * afterwards by one batched query against the tenant table. ExportAsync reuses GetOverviewAsync,
 * then fetches detail rows for the same range and writes both into a two-sheet workbook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Data;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 月度对账服务。
/// </summary>
[Authorize("RenraTia.BillingReconciliation")]
public class ReconciliationAppService : RenraTiaAppService, IReconciliationAppService
{
    private const string ExcelContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    private readonly IRepository<BillingStatement, Guid> _statementRepository;
    private readonly IMonthlyBillingStatementService _statementService;
    private readonly IReadOnlyQueryExecutor _readOnlyQuery;
    private readonly ReconciliationReadQueries _readQueries;
    private readonly IDataFilter _dataFilter;
    /// <summary>
    /// The clock supplies the default period and the reference time for pending aging.
    /// </summary>
    private readonly IClock _clock;

    public ReconciliationAppService(
        IRepository<BillingStatement, Guid> statementRepository,
        IMonthlyBillingStatementService statementService,
        IReadOnlyQueryExecutor readOnlyQuery,
        ReconciliationReadQueries readQueries,
        IDataFilter dataFilter,
        IClock clock)
    {
        _statementRepository = statementRepository;
        _statementService = statementService;
        _readOnlyQuery = readOnlyQuery;
        _readQueries = readQueries;
        _dataFilter = dataFilter;
        _clock = clock;
    }

    /// <summary>
    /// Runs the read queries one after another with the same range and tenant filter; pending aging
    /// takes only the current time, not the period or tenant.
    /// </summary>
    public virtual async Task<ReconciliationOverviewDto> GetOverviewAsync(ReconciliationQueryDto input)
    {
        var (start, end) = NormalizePeriod(input.StartDate, input.EndDate);
        var summaryRow = await _readQueries.GetSummaryAsync(start, end, input.TenantId);
        // A null summary, meaning no matching data, becomes an empty row so every count and amount
        // reads zero.
        var summary = summaryRow ?? new ReconciliationSummaryRow();
        var monthlyRows = await _readQueries.GetMonthlyAsync(start, end, input.TenantId);
        var editionRows = await _readQueries.GetByEditionAsync(start, end, input.TenantId);
        var paymentRows = await _readQueries.GetByPaymentMethodAsync(start, end, input.TenantId);
        var agingRows = await _readQueries.GetPendingAgingAsync(_clock.Now);

        // EndDate subtracts a day from the exclusive end, so a range ending on the first of next
        // month reports the last day of this month.
        var summaryDto = new ReconciliationSummaryDto
        {
            StartDate = start,
            EndDate = end.AddDays(-1),
            OrderCount = summary.OrderCount,
            PaidOrderCount = summary.PaidOrderCount,
            PendingOrderCount = summary.PendingOrderCount,
            CancelledOrderCount = summary.CancelledOrderCount,
            RefundedOrderCount = summary.RefundedOrderCount,
            PaidAmount = Round(summary.PaidAmount),
            PendingAmount = Round(summary.PendingAmount),
            RefundAmount = Round(summary.RefundAmount),
            AveragePaidAmount = summary.PaidOrderCount == 0
                ? 0
                : Round(summary.PaidAmount / summary.PaidOrderCount),
            PayingTenantCount = summary.PayingTenantCount,
            CollectionRate = CollectionRate(summary.PaidAmount, summary.PendingAmount)
        };

        // Shares use the unrounded paid total, so the rounded shares need not add up to exactly
        // 100.
        var total = summary.PaidAmount;
        return new ReconciliationOverviewDto
        {
            Summary = summaryDto,
            Monthly = BuildMonthlyBuckets(monthlyRows, start, end, total),
            ByEdition = BuildBuckets(editionRows, total, x => x),
            ByPaymentMethod = BuildBuckets(paymentRows, total, key => PaymentMethodLabel(key == "Manual" ? null : key)),
            PendingAging = agingRows.Select(x => new PendingAgingDto
            {
                Bucket = x.Bucket,
                OrderCount = x.OrderCount,
                Amount = Round(x.Amount),
                OldestDays = x.OldestDays
            }).ToList()
        };
    }

    /// <summary>
    /// Filtering and paging are done by GetPageAsync; tenant names are then filled only for the
    /// rows on this page.
    /// </summary>
    public virtual async Task<PagedResultDto<SubscriptionOrderDto>> GetListAsync(GetReconciliationRowsInput input)
    {
        var (start, end) = NormalizePeriod(input.StartDate, input.EndDate);
        var (totalCount, pageRows) = await _readQueries.GetPageAsync(start, end, input.TenantId,
            input.Status, input.FilterText, input.SkipCount, input.MaxResultCount);
        var dtos = pageRows.Select(ToDto).ToList();
        await FillTenantNamesAsync(dtos);

        return new PagedResultDto<SubscriptionOrderDto>(totalCount, dtos);
    }

    public virtual async Task<IRemoteStreamContent> ExportAsync(ReconciliationQueryDto input)
    {
        // 导出复用 overview 的聚合汇总，订单明细按相同账期查询后写入工作表。
        var overview = await GetOverviewAsync(input);
        // The summary EndDate is inclusive, so adding a day restores the exclusive end and keeps
        // detail rows in the same range as the overview.
        var rows = await _readQueries.GetAllAsync(overview.Summary.StartDate, overview.Summary.EndDate.AddDays(1), input.TenantId);
        var tenantMap = await GetTenantNamesAsync(rows.Where(x => x.TenantId.HasValue).Select(x => x.TenantId!.Value));

        var overviewSheet = new List<Dictionary<string, object?>>
        {
            Row("账期", $"{overview.Summary.StartDate:yyyy-MM-dd} ~ {overview.Summary.EndDate:yyyy-MM-dd}"),
            Row("订单总数", overview.Summary.OrderCount),
            Row("已收款订单", overview.Summary.PaidOrderCount),
            Row("待收款订单", overview.Summary.PendingOrderCount),
            Row("已取消订单", overview.Summary.CancelledOrderCount),
            Row("已退款订单", overview.Summary.RefundedOrderCount),
            Row("已收金额", overview.Summary.PaidAmount),
            Row("待收金额", overview.Summary.PendingAmount),
            Row("退款金额", overview.Summary.RefundAmount),
            Row("平均客单价", overview.Summary.AveragePaidAmount),
            Row("付费租户数", overview.Summary.PayingTenantCount),
            Row("收款率(%)", overview.Summary.CollectionRate)
        };
        // A blank row separates sections; each section row shows "order count / paid amount" as
        // text.
        overviewSheet.Add(Row(string.Empty, string.Empty));
        overviewSheet.Add(Row("按月收入", "订单数 / 已收金额"));
        foreach (var item in overview.Monthly)
        {
            overviewSheet.Add(Row(item.Label, $"{item.OrderCount} / {item.PaidAmount:0.00}"));
        }
        overviewSheet.Add(Row(string.Empty, string.Empty));
        overviewSheet.Add(Row("按套餐", "订单数 / 已收金额"));
        foreach (var item in overview.ByEdition)
        {
            overviewSheet.Add(Row(item.Label, $"{item.OrderCount} / {item.PaidAmount:0.00}"));
        }

        // Details are listed newest first by paid time, and unpaid orders fall back to creation
        // time; the tenant column is blank when the name lookup misses.
        var details = rows
            .OrderByDescending(x => x.PaidTime ?? x.CreationTime)
            .Select(x => new Dictionary<string, object?>
            {
                ["订单号"] = x.OrderNo,
                ["租户"] = x.TenantId.HasValue && tenantMap.TryGetValue(x.TenantId.Value, out var tenantName) ? tenantName : "",
                ["套餐"] = x.EditionName,
                ["月数"] = x.Months,
                ["应付金额"] = x.Amount,
                ["实收金额"] = x.PaidAmount,
                ["状态"] = StatusLabel((SubscriptionOrderStatus)x.Status),
                ["支付方式"] = PaymentMethodLabel(x.PaymentMethod),
                ["下单时间"] = x.CreationTime.ToString("yyyy-MM-dd HH:mm"),
                ["收款时间"] = x.PaidTime?.ToString("yyyy-MM-dd HH:mm") ?? "",
                ["服务周期"] = $"{x.PeriodStart:yyyy-MM-dd} ~ {x.PeriodEnd:yyyy-MM-dd}",
                ["备注"] = x.Remark ?? ""
            })
            .ToList();

        var sheets = new Dictionary<string, object?>
        {
            ["对账汇总"] = overviewSheet,
            ["订单明细"] = details
        };

        // The stream is not disposed here but handed to RemoteStreamContent; resetting Position to
        // 0 makes the reader start at the beginning.
        var stream = new MemoryStream();
        MiniExcelLibs.MiniExcel.SaveAs(stream, sheets);
        stream.Position = 0;
        var fileName = $"对账明细_{overview.Summary.StartDate:yyyyMMdd}-{overview.Summary.EndDate:yyyyMMdd}.xlsx";
        return new RemoteStreamContent(stream, fileName, ExcelContentType);
    }

    /// <summary>历史月度对账单；可按年月筛选，最多返回 200 条。</summary>
    public virtual async Task<List<BillingStatementDto>> GetStatementsAsync(string? periodMonth = null)
    {
        // With the multi-tenant filter disabled, statements of all tenants are returned, newest
        // month first and then newest created.
        List<BillingStatement> entities;
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var query = (await _statementRepository.GetQueryableAsync());
            if (!periodMonth.IsNullOrWhiteSpace())
            {
                // Copying to a non-null local keeps the captured value in the query expression.
                var month = periodMonth!;
                query = query.Where(x => x.PeriodMonth == month);
            }

            entities = await AsyncExecuter.ToListAsync(
                query.OrderByDescending(x => x.PeriodMonth).ThenByDescending(x => x.CreationTime).Take(200));
        }

        // Tenant names are filled afterwards, outside the filter scope.
        var dtos = entities.Select(BillingStatementMapping.ToDto).ToList();
        await FillTenantNamesAsync(dtos);
        return dtos;
    }

    /// <summary>手工触发某月账单生成。</summary>
    public virtual Task<string> GenerateStatementsAsync(GenerateBillingStatementInput input)
        => _statementService.GenerateAsync(input.PeriodMonth, input.Send);

    /// <summary>
    /// Time of day is dropped from both dates. The end date is inclusive, so a day is added to make
    /// it exclusive. A start given as the 10th with no end runs to the 10th of the next month, and
    /// an end before the start collapses the range to one day.
    /// </summary>
    private (DateTime Start, DateTime End) NormalizePeriod(DateTime? startDate, DateTime? endDate)
    {
        var now = _clock.Now;
        DateTime start, end;
        if (startDate.HasValue)
        {
            start = startDate.Value.Date;
        }
        else
        {
            // With no start, the period begins on the first day of the current month by the clock.
            start = new DateTime(now.Year, now.Month, 1);
        }

        if (endDate.HasValue)
        {
            end = endDate.Value.Date.AddDays(1);
        }
        else
        {
            end = start.AddMonths(1);
        }

        if (end <= start)
        {
            end = start.AddDays(1);
        }

        return (start, end);
    }

    // 按请求范围逐月投影，缺月补 0。
    private static List<ReconciliationBucketDto> BuildMonthlyBuckets(
        List<ReconciliationBucketRow> monthlyRows, DateTime start, DateTime end, decimal totalPaid)
    {
        // Month keys from the query must be unique, since ToDictionary throws on a repeat.
        var byMonth = monthlyRows.ToDictionary(x => x.Key, x => x);
        var result = new List<ReconciliationBucketDto>();
        // The cursor starts on the first of the start month and steps while before the exclusive
        // end. A start on the 15th with an end on the 1st two months later gives two buckets; an
        // end on the 2nd would add a third.
        for (var cursor = new DateTime(start.Year, start.Month, 1); cursor < end; cursor = cursor.AddMonths(1))
        {
            // The key must use the same "yyyy-MM" form as the row keys, or every month shows zero.
            var key = cursor.ToString("yyyy-MM");
            byMonth.TryGetValue(key, out var item);
            var paid = item?.PaidAmount ?? 0;
            result.Add(new ReconciliationBucketDto
            {
                Key = key,
                Label = key,
                OrderCount = item?.OrderCount ?? 0,
                PaidAmount = Round(paid),
                Share = totalPaid == 0 ? 0 : Round(paid * 100 / totalPaid)
            });
        }

        return result;
    }

    // 套餐/支付方式同一模型，按已收款降序，再按 Key 排序。
    private static List<ReconciliationBucketDto> BuildBuckets(
        List<ReconciliationBucketRow> rows, decimal totalPaid, Func<string, string> labelSelector)
    {
        // Edition and payment-method buckets share this shape; ties on rounded paid amount are
        // ordered by Key.
        return rows
            .Select(x => new ReconciliationBucketDto
            {
                Key = x.Key,
                Label = labelSelector(x.Key),
                OrderCount = x.OrderCount,
                PaidAmount = Round(x.PaidAmount),
                Share = totalPaid == 0 ? 0 : Round(x.PaidAmount * 100 / totalPaid)
            })
            .OrderByDescending(x => x.PaidAmount)
            .ThenBy(x => x.Key)
            .ToList();
    }

    private static SubscriptionOrderDto ToDto(SubscriptionOrderRow x) => new()
    {
        Id = x.Id,
        TenantId = x.TenantId,
        OrderNo = x.OrderNo,
        EditionId = x.EditionId,
        EditionCode = x.EditionCode,
        EditionName = x.EditionName,
        Months = x.Months,
        UnitPrice = x.UnitPrice,
        Amount = x.Amount,
        PaidAmount = x.PaidAmount,
        Status = x.Status,
        PaymentMethod = x.PaymentMethod,
        ExternalOrderNo = x.ExternalOrderNo,
        PaidTime = x.PaidTime,
        PeriodStart = x.PeriodStart,
        PeriodEnd = x.PeriodEnd,
        Remark = x.Remark,
        CancelReason = x.CancelReason,
        CreationTime = x.CreationTime
    };

    /// <summary>
    /// Ids are collected distinct, and the query is skipped when there are none; tenants not found
    /// keep their current TenantName.
    /// </summary>
    private async Task FillTenantNamesAsync(List<SubscriptionOrderDto> dtos)
    {
        var tenantIds = dtos
            .Where(x => x.TenantId.HasValue)
            .Select(x => x.TenantId!.Value)
            .Distinct()
            .ToList();
        if (tenantIds.Count == 0)
        {
            return;
        }

        var names = await GetTenantNamesAsync(tenantIds);
        foreach (var item in dtos)
        {
            if (item.TenantId.HasValue && names.TryGetValue(item.TenantId.Value, out var name))
            {
                item.TenantName = name;
            }
        }
    }

    private async Task FillTenantNamesAsync(List<BillingStatementDto> dtos)
    {
        var tenantIds = dtos
            .Where(x => x.TenantId.HasValue)
            .Select(x => x.TenantId!.Value)
            .Distinct()
            .ToList();
        if (tenantIds.Count == 0)
        {
            return;
        }

        var names = await GetTenantNamesAsync(tenantIds);
        foreach (var item in dtos)
        {
            if (item.TenantId.HasValue && names.TryGetValue(item.TenantId.Value, out var name))
            {
                item.TenantName = name;
            }
        }
    }

    private async Task<Dictionary<Guid, string>> GetTenantNamesAsync(IEnumerable<Guid> tenantIds)
    {
        var ids = tenantIds.Distinct().ToArray();
        if (ids.Length == 0)
        {
            return new Dictionary<Guid, string>();
        }

        // All names are fetched in one round trip, with = ANY matching against the id array
        // parameter.
        var rows = await _readOnlyQuery.QueryAsync<TenantNameRow>(
            "SELECT \"Id\", \"Name\" FROM \"AbpTenants\" WHERE \"Id\" = ANY(@Ids)",
            new { Ids = ids });
        return rows.ToDictionary(x => x.Id, x => x.Name);
    }

    /// <summary>
    /// The rate is paid over paid plus pending, so 800 paid and 200 pending give 80.00; with
    /// nothing to collect it reports 100.
    /// </summary>
    private static decimal CollectionRate(decimal paidAmount, decimal pendingAmount)
    {
        var total = paidAmount + pendingAmount;
        return total <= 0 ? 100 : Round(paidAmount * 100 / total);
    }

    /// <summary>
    /// Any value other than the three listed statuses is labelled as refunded.
    /// </summary>
    private static string StatusLabel(SubscriptionOrderStatus status) => status switch
    {
        SubscriptionOrderStatus.Pending => "待收款",
        SubscriptionOrderStatus.Paid => "已收款",
        SubscriptionOrderStatus.Cancelled => "已取消",
        _ => "已退款"
    };

    /// <summary>
    /// Known methods match case-insensitively to localized labels, a blank method counts as manual,
    /// and unknown methods are returned unchanged.
    /// </summary>
    private string PaymentMethodLabel(string? paymentMethod)
    {
        if (paymentMethod.IsNullOrWhiteSpace())
        {
            return L["Billing:Pay:Manual"];
        }

        return paymentMethod!.ToLowerInvariant() switch
        {
            "manual" => L["Billing:Pay:Manual"],
            "banktransfer" => L["Billing:Pay:BankTransfer"],
            "wechat" => L["Billing:Pay:WeChat"],
            "alipay" => L["Billing:Pay:Alipay"],
            _ => paymentMethod!
        };
    }

    /// <summary>
    /// Midpoint values round away from zero, so 2.345 becomes 2.35.
    /// </summary>
    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Summary-sheet rows always have the same two columns, item and value.
    /// </summary>
    private static Dictionary<string, object?> Row(string key, object? value) => new()
    {
        ["项目"] = key,
        ["数值"] = value
    };

    /// <summary>
    /// Row shape for the tenant name query; property names match the selected columns.
    /// </summary>
    private sealed class TenantNameRow
    {
        public Guid Id { get; set; }

        public string Name { get; set; } = null!;
    }
}
