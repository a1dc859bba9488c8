/*
 * Streams host-side tenant rows for export. It builds one tenant query from the request's name
 * filter and normalized date range, orders it, and then pages through it in fixed batches. It
 * yields one dictionary per tenant until the data runs out or the shared row cap is reached. The
 * range normalization, batch size, cap and query executer all come from the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;

namespace RenraTia.Platform.Exporting;

public class TenantsExportProvider : ExportProviderBase
{
    private readonly IRepository<Tenant, Guid> _tenantRepository;

    public TenantsExportProvider(
        IRepository<Tenant, Guid> tenantRepository,
        Volo.Abp.Linq.IAsyncQueryableExecuter asyncExecuter)
        : base(asyncExecuter)
    {
        _tenantRepository = tenantRepository;
    }

    public override string Key => "tenants";

    /// <summary>
    /// Marks the export as host-only, and declares that the time range and filter text are
    /// honoured, matching what ReadAsync applies.
    /// </summary>
    public override ExportProviderDescriptor Descriptor => new(
        key: "tenants",
        displayName: "租户列表",
        description: "导出筛选租户：编码、名称、创建时间。仅平台管理员可用。",
        supportsDateRange: true,
        supportsFilterText: true,
        filterTextLabel: "租户名称",
        allowedSides: MultiTenancySides.Host);

    public override async IAsyncEnumerable<Dictionary<string, object?>> ReadAsync(
        ExportRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The end bound may already have been moved to the last second of its day by the base
        // class.
        var (start, end) = NormalizeRange(request);
        var filter = request.FilterText;

        var queryable = await _tenantRepository.GetQueryableAsync();
        // Each WhereIf adds its condition only when true, so a blank filter or a missing bound
        // leaves that side open. Ordering by CreationTime and then Id gives a fixed total order,
        // so Skip/Take pages neither repeat nor drop tenants that share a creation time.
        queryable = queryable
            .WhereIf(!string.IsNullOrWhiteSpace(filter), x => x.Name.Contains(filter!))
            .WhereIf(start.HasValue, x => x.CreationTime >= start!.Value)
            .WhereIf(end.HasValue, x => x.CreationTime <= end!.Value)
            .OrderBy(x => x.CreationTime)
            .ThenBy(x => x.Id);

        var total = 0;
        // With BatchSize 1000 and MaxRows 200,000, this runs at most 200 queries. After a short
        // batch, the next query comes back empty and the check below ends the loop.
        for (var skip = 0; skip < MaxRows; skip += BatchSize)
        {
            var rows = await AsyncExecuter.ToListAsync(
                queryable.Skip(skip).Take(BatchSize),
                cancellationToken);

            if (rows.Count == 0)
            {
                break;
            }

            foreach (var t in rows)
            {
                // Checked for every row, so cancellation is noticed between yields and not only at
                // each query.
                cancellationToken.ThrowIfCancellationRequested();
                // Keys compare ordinally. Code is read from the tenant's extra properties through
                // GetProperty, so it is null when that property is not set.
                yield return new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["租户编码"] = t.GetProperty<string>("Code"),
                    ["租户名称"] = t.Name,
                    ["创建时间"] = t.CreationTime,
                    ["租户ID"] = t.Id.ToString(),
                };

                total++;
                // Stops exactly at MaxRows, even partway through a batch.
                if (total >= MaxRows)
                {
                    yield break;
                }
            }
        }
    }
}
