/*
 * Shared base for export providers, each registered as a transient dependency with a key, a
 * descriptor and a ReadAsync row stream. The base supplies the batch size, the row cap and the
 * injected query executer. It also provides helpers that normalize the date range and limit text
 * length.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Linq;

namespace RenraTia.Platform.Exporting;

public abstract class ExportProviderBase(IAsyncQueryableExecuter asyncExecuter)
    : IExportProvider, ITransientDependency
{
    /// <summary>
    /// Derived readers page in batches of BatchSize and stop after MaxRows rows in total.
    /// </summary>
    protected const int BatchSize = 1000;
    protected const int MaxRows = 200_000;

    public abstract string Key { get; }
    public abstract ExportProviderDescriptor Descriptor { get; }

    public virtual bool Enabled => true;

    public abstract IAsyncEnumerable<Dictionary<string, object?>> ReadAsync(
        ExportRequest request,
        System.Threading.CancellationToken cancellationToken = default);

    protected IAsyncQueryableExecuter AsyncExecuter { get; } = asyncExecuter;

    protected static (DateTime? start, DateTime? end) NormalizeRange(ExportRequest request)
    {
        var start = request.StartTime;
        var end = request.EndTime;

        // Treat a date-only end value as inclusive of that day.
        if (end.HasValue && end.Value.TimeOfDay == TimeSpan.Zero)
        {
            // For example, an end at midnight becomes 23:59:59 of that same day, so a
            // less-than-or-equal comparison covers the whole day. An end with any time part is
            // left as given, and start is never changed.
            end = end.Value.AddDays(1).AddSeconds(-1);
        }

        return (start, end);
    }

    protected static string? Text(string? value, int maxLength = 500)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Blank or whitespace input gives null, and longer text is cut to its first maxLength
        // characters. With the default, 600 characters become 500.
        return value.Length <= maxLength ? value : value[..maxLength];
    }
}
