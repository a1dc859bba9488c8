/*
 * Writes export rows to a stream as UTF-8 CSV with a byte order mark. The header line comes from
 * the first row's keys, then each row's values are formatted, escaped and joined with commas; the
 * number of data rows written is returned. The stream is left open, so the caller keeps ownership
 * of it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Exporting;

[ExposeServices(typeof(IExportFileWriter))]
public class CsvExportFileWriter : IExportFileWriter, ITransientDependency
{
    public ExportFileFormat Format => ExportFileFormat.Csv;

    public string ContentType => "text/csv";

    public string FileExtension => ".csv";

    public async Task<int> WriteAsync(Stream stream, IAsyncEnumerable<Dictionary<string, object?>> rows, CancellationToken cancellationToken = default)
    {
        // leaveOpen keeps the caller's stream usable after the writer is disposed; the 64 KB
        // buffer batches many small line writes.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true), 64 * 1024, leaveOpen: true);
        var count = 0;
        string[]? headers = null;

        await foreach (var row in rows.WithCancellation(cancellationToken))
        {
            // Headers are taken once, from the first row only; later rows are written in their own
            // value order without being matched to these names.
            if (headers == null)
            {
                headers = new string[row.Count];
                row.Keys.CopyTo(headers, 0);
                await writer.WriteLineAsync(string.Join(",", Array.ConvertAll(headers, Escape)));
            }

            var values = new string[row.Count];
            var index = 0;
            foreach (var value in row.Values)
            {
                values[index++] = Escape(FormatValue(value));
            }
            await writer.WriteLineAsync(string.Join(",", values));
            count++;
        }

        // With no rows at all, a single empty line is written, so the file holds only the byte
        // order mark and a line break.
        if (headers == null)
        {
            await writer.WriteLineAsync(string.Empty);
        }

        // Flushing before returning pushes the buffered text into the stream before the count is
        // handed back.
        await writer.FlushAsync(cancellationToken);
        return count;
    }

    /// <summary>
    /// Dates use a fixed invariant pattern without offset, bools become one of two fixed labels,
    /// and doubles keep at most four decimals, so 1.23456 becomes "1.2346".
    /// </summary>
    private static string FormatValue(object? value)
    {
        return value switch
        {
            null => string.Empty,
            DateTime typedValue => typedValue.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            DateTimeOffset typedValue => typedValue.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            bool typedValue => typedValue ? "是" : "否",
            decimal typedValue => typedValue.ToString(CultureInfo.InvariantCulture),
            double typedValue => typedValue.ToString("0.####", CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// A field is quoted only if it contains a comma, quote or line break, with inner quotes
    /// doubled: a"b,c becomes "a""b,c".
    /// </summary>
    private static string Escape(string value)
    {
        if (value.Length == 0)
        {
            return string.Empty;
        }

        if (value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0)
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
