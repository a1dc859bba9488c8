/*
 * Writes export rows to a stream as an Excel workbook through MiniExcel, which needs a synchronous
 * sequence. The async rows are turned into a blocking enumerable, dates are converted to
 * fixed-format text, and a counting wrapper tallies rows as MiniExcel pulls them, so the count is
 * read only after SaveAs has finished.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MiniExcelLibs;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Exporting;

[ExposeServices(typeof(IExportFileWriter))]
public class XlsxExportFileWriter : IExportFileWriter, ITransientDependency
{
    public ExportFileFormat Format => ExportFileFormat.Xlsx;

    public string ContentType => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    public string FileExtension => ".xlsx";

    public Task<int> WriteAsync(Stream stream, IAsyncEnumerable<Dictionary<string, object>> rows, CancellationToken cancellationToken = default)
    {
        // Nothing runs here yet: the chain is lazy, and rows are only read, normalized and counted
        // while SaveAs enumerates it.
        var counted = new CountingEnumerable(Normalize(Blocking(rows, cancellationToken)));
        stream.SaveAs(counted);
        return Task.FromResult(counted.Count);
    }

    /// <summary>
    /// Adapts the async sequence by waiting on each MoveNextAsync, so the calling thread is held
    /// while each row is produced.
    /// </summary>
    private static IEnumerable<Dictionary<string, object?>> Blocking(
        IAsyncEnumerable<Dictionary<string, object?>> source,
        CancellationToken cancellationToken)
    {
        var enumerator = source.GetAsyncEnumerator(cancellationToken);
        try
        {
            while (enumerator.MoveNextAsync().AsTask().GetAwaiter().GetResult())
            {
                yield return enumerator.Current;
            }
        }
        finally
        {
            // Disposal in finally releases the async source even when the consumer stops early or
            // throws.
            enumerator.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Each row is copied into a new ordinal dictionary; only DateTime and DateTimeOffset values
    /// change, and the offset is dropped, so 2024-03-05 14:07:09 +08:00 becomes "2024-03-05
    /// 14:07:09".
    /// </summary>
    private static IEnumerable<Dictionary<string, object?>> Normalize(IEnumerable<Dictionary<string, object?>> rows)
    {
        foreach (var row in rows)
        {
            var normalized = new Dictionary<string, object?>(row.Count, StringComparer.Ordinal);
            foreach (var pair in row)
            {
                normalized[pair.Key] = pair.Value switch
                {
                    DateTime typedValue => typedValue.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    DateTimeOffset typedValue => typedValue.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    _ => pair.Value
                };
            }
            yield return normalized;
        }
    }

    /// <summary>
    /// Count rises by one for each row yielded to whatever enumerates it, which is why WriteAsync
    /// reads it after SaveAs returns.
    /// </summary>
    private sealed class CountingEnumerable : IEnumerable<Dictionary<string, object?>>
    {
        private readonly IEnumerable<Dictionary<string, object?>> _inner;

        public CountingEnumerable(IEnumerable<Dictionary<string, object?>> inner)
        {
            _inner = inner;
        }

        public int Count { get; private set; }

        public IEnumerator<Dictionary<string, object?>> GetEnumerator()
        {
            foreach (var row in _inner)
            {
                Count++;
                yield return row;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
