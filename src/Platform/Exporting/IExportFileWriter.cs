namespace RenraTia.Platform.Exporting;

/// <summary>
/// 数据导出文件写入器（CSV / Excel）。
/// 写入器按行流式消费 <see cref="DataExportDataSource" /> 产出的字典行，逐行写出，
/// 避免把全部数据加载进内存。
/// </summary>
public interface IExportFileWriter
{
    /// <summary>文件格式。</summary>
    ExportFileFormat Format { get; }

    /// <summary>内容类型（下载时返回）。</summary>
    string ContentType { get; }

    /// <summary>文件扩展名（小写）。</summary>
    string FileExtension { get; }

    /// <summary>把行数据写入目标流，返回实际写出的数据行数。</summary>
    Task<int> WriteAsync(Stream stream, IAsyncEnumerable<Dictionary<string, object?>> rows, CancellationToken cancellationToken = default);
}
