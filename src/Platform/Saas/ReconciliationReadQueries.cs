/*
 * Runs read-only reporting SQL over the subscription order table through the injected query
 * executor. It returns a one-row period summary, three groupings of paid orders (by month, edition
 * and payment method), a host-wide aging table of pending orders, and a filtered ledger, either
 * paged or whole. Every period query puts an order in the period by COALESCE(PaidTime,
 * CreationTime) over a half-open range and skips soft-deleted rows. PeriodWhere and StatusParams
 * serve the summary and the groupings. BuildListWhere builds the single clause and parameter set
 * that the ledger count, page and export all share.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenraTia.Data;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 对账分析用的只读聚合查询。按 COALESCE(PaidTime, CreationTime) 归期，
/// 从不读 ActivationTime/ExpirationTime（那两个是多租户续费的生命周期字段）。
/// 参数化、固定表名，零注入。
/// </summary>
public class ReconciliationReadQueries : ITransientDependency
{
    /// <summary>
    /// Double quotes are kept because PostgreSQL folds unquoted identifiers to lower case, and this
    /// table name is mixed case.
    /// </summary>
    private const string OrderTable = "\"AppTenantSubscriptionOrders\"";

    private readonly IReadOnlyQueryExecutor _query;

    public ReconciliationReadQueries(IReadOnlyQueryExecutor query)
    {
        _query = query;
    }

    /// <summary>汇总卡 + 收款结构 + 续费/活跃率共用的累计单行。</summary>
    public async Task<ReconciliationSummaryRow> GetSummaryAsync(DateTime start, DateTime end, Guid? tenantId, System.Threading.CancellationToken cancellationToken = default)
    {
        // One scan produces every figure, with each FILTER narrowing a single aggregate to one
        // status. Paid and refunded sums read PaidAmount, while the pending sum reads the listed
        // Amount. COALESCE turns the NULL sum of an empty period into 0. OrderCount has no status
        // filter, so it counts orders of every status.
        var sql = $@"SELECT
    COUNT(*)::int                                                       AS ""OrderCount"",
    (COUNT(*) FILTER (WHERE ""Status"" = @Paid))::int                     AS ""PaidOrderCount"",
    (COUNT(*) FILTER (WHERE ""Status"" = @Pending))::int                  AS ""PendingOrderCount"",
    (COUNT(*) FILTER (WHERE ""Status"" = @Cancelled))::int                AS ""CancelledOrderCount"",
    (COUNT(*) FILTER (WHERE ""Status"" = @Refunded))::int                 AS ""RefundedOrderCount"",
    COALESCE(SUM(""PaidAmount"") FILTER (WHERE ""Status"" = @Paid), 0)      AS ""PaidAmount"",
    COALESCE(SUM(""Amount"") FILTER (WHERE ""Status"" = @Pending), 0)       AS ""PendingAmount"",
    COALESCE(SUM(""PaidAmount"") FILTER (WHERE ""Status"" = @Refunded), 0)  AS ""RefundAmount"",
    -- 付费租户数只数已收款且确有租户归属的订单，DISTINCT 天然忽略 NULL
    (COUNT(DISTINCT ""TenantId"") FILTER (WHERE ""Status"" = @Paid))::int   AS ""PayingTenantCount""
FROM ""AppTenantSubscriptionOrders""
WHERE " + PeriodWhere(tenantId);

        // Without GROUP BY the aggregate always yields exactly one row, even when no order falls
        // in the period.
        return await _query.QueryFirstOrDefaultAsync<ReconciliationSummaryRow>(sql, StatusParams(start, end, tenantId), cancellationToken)!;
    }

    public async Task<List<ReconciliationBucketRow>> GetMonthlyAsync(DateTime start, DateTime end, Guid? tenantId, System.Threading.CancellationToken cancellationToken = default)
    {
        // The key is the four-digit year, a dash and the two-digit month of the period date. GROUP
        // BY 1 groups by that first expression. Months with no paid orders produce no row, and
        // with no ORDER BY the row order is not defined.
        var sql = $@"SELECT to_char(date_trunc('month', COALESCE(""PaidTime"", ""CreationTime"")), 'YYYY-MM') AS ""Key"",
       COUNT(*)::int                AS ""OrderCount"",
       COALESCE(SUM(""PaidAmount""), 0) AS ""PaidAmount""
FROM {OrderTable}
WHERE ""Status"" = @Paid AND {PeriodWhere(tenantId)}
GROUP BY 1";
        return await _query.QueryAsync<ReconciliationBucketRow>(sql, StatusParams(start, end, tenantId), cancellationToken);
    }

    public async Task<List<ReconciliationBucketRow>> GetByEditionAsync(DateTime start, DateTime end, Guid? tenantId, System.Threading.CancellationToken cancellationToken = default)
    {
        // Groups by the edition name text stored on each order row.
        var sql = $@"SELECT ""EditionName""               AS ""Key"",
       COUNT(*)::int               AS ""OrderCount"",
       COALESCE(SUM(""PaidAmount""), 0) AS ""PaidAmount""
FROM {OrderTable}
WHERE ""Status"" = @Paid AND {PeriodWhere(tenantId)}
GROUP BY 1";
        return await _query.QueryAsync<ReconciliationBucketRow>(sql, StatusParams(start, end, tenantId), cancellationToken);
    }

    public async Task<List<ReconciliationBucketRow>> GetByPaymentMethodAsync(DateTime start, DateTime end, Guid? tenantId, System.Threading.CancellationToken cancellationToken = default)
    {
        // Null, empty and space-only methods share one bucket with orders actually recorded as
        // 'Manual'. For example, '  ' trims to '', NULLIF turns that into NULL, and COALESCE then
        // yields 'Manual'.
        var sql = $@"SELECT COALESCE(NULLIF(btrim(""PaymentMethod""), ''), 'Manual') AS ""Key"",
       COUNT(*)::int               AS ""OrderCount"",
       COALESCE(SUM(""PaidAmount""), 0) AS ""PaidAmount""
FROM {OrderTable}
WHERE ""Status"" = @Paid AND {PeriodWhere(tenantId)}
GROUP BY 1";
        return await _query.QueryAsync<ReconciliationBucketRow>(sql, StatusParams(start, end, tenantId), cancellationToken);
    }

    /// <summary>待收滞留预警。按租户过滤刻意不做——它是给宿主看的异常队列，下钻也不收窄它。</summary>
    public async Task<List<PendingAgingRow>> GetPendingAgingAsync(DateTime now, System.Threading.CancellationToken cancellationToken = default)
    {
        // The fixed VALUES list is the left side of the LEFT JOIN, so all four buckets always come
        // back in min_days order. An empty bucket shows a count of 0 because COUNT(o.Id) skips
        // unmatched rows, and MAX falls back to 0. Age is whole days since CreationTime, truncated
        // toward zero: 7.9 days becomes 7 (bucket 0-7) and 8.0 becomes 8 (bucket 8-30). 2147483647
        // is int.MaxValue, which leaves the last bucket open-ended. An order created a full day or
        // more after @Now gets a negative age and matches no bucket.
        const string sql = @"SELECT b.bucket                        AS ""Bucket"",
       COUNT(o.""Id"")::int              AS ""OrderCount"",
       COALESCE(SUM(o.""Amount""), 0)    AS ""Amount"",
       COALESCE(MAX(o.days), 0)::int   AS ""OldestDays""
FROM (VALUES ('0-7 天', 0, 7),
             ('8-30 天', 8, 30),
             ('31-90 天', 31, 90),
             ('> 90 天', 91, 2147483647)) AS b(bucket, min_days, max_days)
LEFT JOIN (
    SELECT ""Id"",
           ""Amount"",
           trunc(EXTRACT(EPOCH FROM (CAST(@Now AS timestamptz) - ""CreationTime"")) / 86400)::int AS days
    FROM ""AppTenantSubscriptionOrders""
    WHERE ""IsDeleted"" = FALSE AND ""Status"" = @Pending
) o ON o.days BETWEEN b.min_days AND b.max_days
GROUP BY b.bucket, b.min_days
ORDER BY b.min_days";

        return await _query.QueryAsync<PendingAgingRow>(sql, new { Now = now, Pending = (int)SubscriptionOrderStatus.Pending }, cancellationToken);
    }

    /// <summary>
    /// 统一订单流水分页。同一 where 用于 count 与分页，所有过滤值都走参数。
    /// 排序固定写死，不把用户输入拼进 ORDER BY。
    /// </summary>
    public async Task<(int Total, List<SubscriptionOrderRow> Items)> GetPageAsync(
        DateTime start, DateTime end, Guid? tenantId, int? status, string? filterText,
        int skipCount, int maxResultCount, System.Threading.CancellationToken cancellationToken = default)
    {
        // Count and page use the same clause and parameters, so Total always describes the set
        // that the page is cut from.
        var (where, parameters) = BuildListWhere(start, end, tenantId, status, filterText);

        var total = await _query.ExecuteScalarAsync<int>("SELECT COUNT(*)::int FROM \"AppTenantSubscriptionOrders\" WHERE " + where, parameters, cancellationToken);

        // Id breaks ties between orders with the same period date, which keeps LIMIT/OFFSET pages
        // consistent across requests.
        var sql = $@"SELECT ""Id"", ""TenantId"", ""OrderNo"", ""EditionId"", ""EditionCode"", ""EditionName"", ""Months"",
       ""UnitPrice"", ""Amount"", ""PaidAmount"", ""Status"", ""PaymentMethod"", ""ExternalOrderNo"",
       ""PaidTime"", ""PeriodStart"", ""PeriodEnd"", ""Remark"", ""CancelReason"", ""CreationTime""
FROM {OrderTable}
WHERE {where}
ORDER BY COALESCE(""PaidTime"", ""CreationTime"") DESC, ""Id""
LIMIT @Take OFFSET @Skip";

        // Copies the dictionary so Take and Skip stay out of the shared set. A negative
        // MaxResultCount means no limit, and a negative SkipCount starts at 0. For example, skip
        // 20 with max 10 returns the 21st to 30th rows.
        var pageParams = new Dictionary<string, object?>(parameters)
        {
            ["Take"] = maxResultCount < 0 ? int.MaxValue : maxResultCount,
            ["Skip"] = skipCount < 0 ? 0 : skipCount,
        };

        var items = await _query.QueryAsync<SubscriptionOrderRow>(sql, pageParams, cancellationToken);
        return (total, items);
    }

    /// <summary>流水导出用，与分页同一过滤条件，只是无分页。</summary>
    public async Task<List<SubscriptionOrderRow>> GetAllAsync(DateTime start, DateTime end, Guid? tenantId, System.Threading.CancellationToken cancellationToken = default)
    {
        // Passing null for status and text leaves only the soft-delete, period and optional tenant
        // conditions.
        var (where, parameters) = BuildListWhere(start, end, tenantId, null, null);

        var sql = $@"SELECT ""Id"", ""TenantId"", ""OrderNo"", ""EditionId"", ""EditionCode"", ""EditionName"", ""Months"",
       ""UnitPrice"", ""Amount"", ""PaidAmount"", ""Status"", ""PaymentMethod"", ""ExternalOrderNo"",
       ""PaidTime"", ""PeriodStart"", ""PeriodEnd"", ""Remark"", ""CancelReason"", ""CreationTime""
FROM {OrderTable}
WHERE {where}
ORDER BY COALESCE(""PaidTime"", ""CreationTime"") DESC, ""Id""";

        return await _query.QueryAsync<SubscriptionOrderRow>(sql, parameters, cancellationToken);
    }

    /// <summary>
    /// 租户是可选过滤，不是强制参数。
    /// </summary>
    private static string PeriodWhere(Guid? tenantId)
    {
        // The range is half-open, so an order dated exactly at end belongs to the next period and
        // adjacent periods never count it twice.
        var where = @"""IsDeleted"" = FALSE
AND COALESCE(""PaidTime"", ""CreationTime"") >= @Start
AND COALESCE(""PaidTime"", ""CreationTime"") < @End";

        // With no tenant id, rows of every tenant are counted, including rows whose TenantId is
        // NULL.
        if (tenantId.HasValue)
        {
            where += @" AND ""TenantId"" = @TenantId";
        }

        return where;
    }

    private static object StatusParams(DateTime start, DateTime end, Guid? tenantId)
    {
        // Parameters bind by property name. Every status is always sent even though most queries
        // use only Paid, and enum values go as ints, the form the Status comparisons use.
        return new
        {
            Start = start,
            End = end,
            TenantId = tenantId,
            Paid = (int)SubscriptionOrderStatus.Paid,
            Pending = (int)SubscriptionOrderStatus.Pending,
            Cancelled = (int)SubscriptionOrderStatus.Cancelled,
            Refunded = (int)SubscriptionOrderStatus.Refunded,
        };
    }

    /// <summary>
    /// Adds each optional clause together with its parameter, so no clause refers to a missing
    /// parameter. The clauses are joined with AND.
    /// </summary>
    private static (string Where, Dictionary<string, object?> Parameters) BuildListWhere(DateTime start, DateTime end, Guid? tenantId, int? status, string? filterText)
    {
        var parameters = new Dictionary<string, object?>
        {
            ["Start"] = start,
            ["End"] = end,
        };

        var clauses = new List<string>
        {
            @"""IsDeleted"" = FALSE",
            @"COALESCE(""PaidTime"", ""CreationTime"") >= @Start",
            @"COALESCE(""PaidTime"", ""CreationTime"") < @End",
        };

        if (tenantId.HasValue)
        {
            clauses.Add(@"""TenantId"" = @TenantId");
            parameters["TenantId"] = tenantId;
        }

        if (status.HasValue)
        {
            clauses.Add(@"""Status"" = @Status");
            parameters["Status"] = status;
        }

        if (!string.IsNullOrWhiteSpace(filterText))
        {
            // Does a case-insensitive substring match on order number, edition name or payment
            // method. COALESCE lets a NULL payment method compare as an empty string.
            clauses.Add(@"(""OrderNo"" ILIKE @Like OR ""EditionName"" ILIKE @Like OR COALESCE(""PaymentMethod"", '') ILIKE @Like)");
            // For example, ' 50%_off ' trims to '50%_off', escapes to '50\%\_off' and is wrapped
            // as '%50\%\_off%', so the % and _ the user typed match literally.
            parameters["Like"] = "%" + EscapeLike(filterText.Trim()) + "%";
        }

        return (string.Join(" AND ", clauses), parameters);
    }

    private static string EscapeLike(string value)
    {
        // Backslash must be escaped first; doing it later would double the backslashes just added
        // before % and _. Backslash is PostgreSQL's default LIKE escape character.
        return value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
    }
}

/// <summary>按周期范围的订单汇总，一次扫描同时出已收/待收/退款与付费租户数。</summary>
public sealed class ReconciliationSummaryRow
{
    /// <summary>
    /// Counts all non-deleted orders in the period, whatever their status.
    /// </summary>
    public int OrderCount { get; set; }

    public int PaidOrderCount { get; set; }

    public int PendingOrderCount { get; set; }

    public int CancelledOrderCount { get; set; }

    public int RefundedOrderCount { get; set; }

    /// <summary>实收。只算已支付订单的 PaidAmount（已收金额），不用订单标价 Amount。</summary>
    public decimal PaidAmount { get; set; }

    /// <summary>
    /// Holds the listed Amount of pending orders, not their PaidAmount.
    /// </summary>
    public decimal PendingAmount { get; set; }

    /// <summary>已退款订单的已收金额合计。</summary>
    public decimal RefundAmount { get; set; }

    /// <summary>范围内产生收款的去重租户数（DISTINCT TenantId 忽略 NULL 行）。</summary>
    public int PayingTenantCount { get; set; }
}

public sealed class ReconciliationBucketRow
{
    /// <summary>月份 "yyyy-MM"；版本为版本名称；渠道为支付方式（空归 Manual）。</summary>
    public string Key { get; set; }

    public int OrderCount { get; set; }

    public decimal PaidAmount { get; set; }
}

public sealed class PendingAgingRow
{
    public string Bucket { get; set; }

    public int OrderCount { get; set; }

    public decimal Amount { get; set; }

    /// <summary>
    /// Whole-day age of the oldest pending order in the bucket, or 0 when the bucket is empty.
    /// </summary>
    public int OldestDays { get; set; }
}

public sealed class SubscriptionOrderRow
{
    public Guid Id { get; set; }

    public Guid? TenantId { get; set; }

    public string OrderNo { get; set; }

    public Guid EditionId { get; set; }

    public string? EditionCode { get; set; }

    public string EditionName { get; set; }

    public int Months { get; set; }

    public decimal UnitPrice { get; set; }

    public decimal Amount { get; set; }

    public decimal PaidAmount { get; set; }

    public int Status { get; set; }

    public string? PaymentMethod { get; set; }

    public string? ExternalOrderNo { get; set; }

    public DateTime? PaidTime { get; set; }

    public DateTime PeriodStart { get; set; }

    public DateTime PeriodEnd { get; set; }

    public string? Remark { get; set; }

    public string? CancelReason { get; set; }

    public DateTime CreationTime { get; set; }
}
