/*
 * Pages through audit log records that match an optional text filter and time range, and yields
 * each one as a dictionary from column caption to value. The query is built once and then fetched
 * in fixed-size batches through the base class's async executer, so only one batch is held in
 * memory at a time. Enumeration ends when a batch comes back empty or the row cap is reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Volo.Abp.AuditLogging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Exporting;

/// <summary>
/// 审计日志导出源。
/// </summary>
public class AuditLogsExportProvider : ExportProviderBase
{
    private readonly IRepository<AuditLog, Guid> _auditLogRepository;

    public AuditLogsExportProvider(IRepository<AuditLog, Guid> auditLogRepository, IAsyncQueryableExecuter asyncExecuter) : base(asyncExecuter)
    {
        _auditLogRepository = auditLogRepository;
    }

    public override string Key => "audit-logs";

    public override ExportProviderDescriptor Descriptor => new(Key, "审计日志", "按时间范围导出接口调用记录：操作人、地址、耗时、状态码。", true, true, "URL 或用户名", MultiTenancySides.Both, null);

    public override async IAsyncEnumerable<Dictionary<string, object?>> ReadAsync(ExportRequest request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (start, end) = NormalizeRange(request);
        var filter = request.FilterText;
        var queryable = await _auditLogRepository.GetQueryableAsync();
        // A blank filter adds no condition; otherwise a record matches when either its URL or its
        // user name contains the text. The ThenBy on Id keeps the paging stable when execution
        // times tie, so rows are not repeated or skipped between batches.
        var query = queryable
            .WhereIf(!string.IsNullOrWhiteSpace(filter), x => x.Url.Contains(filter!) || x.UserName.Contains(filter!))
            .WhereIf(start.HasValue, x => x.ExecutionTime >= start!.Value)
            .WhereIf(end.HasValue, x => x.ExecutionTime <= end!.Value)
            .OrderBy(x => x.ExecutionTime).ThenBy(x => x.Id);
        const int batchSize = 1000;
        // At 1000 rows per batch, the 200000 cap means at most 200 queries.
        const int maxTotal = 200000;
        var total = 0;
        for (var skip = 0; skip < maxTotal; skip += batchSize)
        {
            var batch = await AsyncExecuter.ToListAsync(query.Skip(skip).Take(batchSize), cancellationToken);
            // An empty batch means the previous batch reached the end of the results.
            if (batch.Count == 0) yield break;
            foreach (var x in batch)
            {
                // Cancellation is checked for each row because the consumer may take a long time
                // between yields.
                cancellationToken.ThrowIfCancellationRequested();
                yield return new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["执行时间"] = x.ExecutionTime,
                    ["操作人"] = x.UserName,
                    ["应用"] = x.ApplicationName,
                    ["HTTP方法"] = x.HttpMethod,
                    ["URL"] = Text(x.Url, 1000),
                    ["状态码"] = x.HttpStatusCode,
                    ["耗时(ms)"] = x.ExecutionDuration,
                    ["客户端IP"] = x.ClientIpAddress,
                    ["异常"] = Text(x.Exceptions, 1000),
                    ["备注"] = Text(x.Comments, 500)
                };
                if (++total >= maxTotal) break;
            }
            // Leaves the outer loop once the inner loop has stopped at the cap.
            if (total >= maxTotal) break;
        }
    }
}
