/*
 * Saves, reads, checks and deletes export files by blob name. Every call is forwarded to an ABP
 * blob container typed by ExportFileContainer, whose provider configuration decides where the
 * bytes are kept. The class is registered as a transient service exposed as IExportFileStore.
 */
using Volo.Abp.BlobStoring;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Exporting;

/// <summary>
/// 导出文件存储的默认实现：走 ABP Blob Storing（类型化容器 ExportFileContainer）。
/// </summary>
[ExposeServices(typeof(IExportFileStore))]
public class BlobExportFileStore : IExportFileStore, ITransientDependency
{
    private readonly IBlobContainer<ExportFileContainer> _container;

    public BlobExportFileStore(IBlobContainer<ExportFileContainer> container)
    {
        _container = container;
    }

    /// <summary>保存文件（覆盖同名）。</summary>
    public async Task SaveAsync(string blobName, Stream content, CancellationToken cancellationToken = default)
    {
        await _container.SaveAsync(blobName, content, overrideExisting: true, cancellationToken);
    }

    /// <summary>读取文件；不存在时抛异常。</summary>
    public async Task<Stream> GetAsync(string blobName, CancellationToken cancellationToken = default)
    {
        // This method does not dispose the returned stream, so closing it is left to the caller.
        return await _container.GetAsync(blobName, cancellationToken);
    }

    /// <summary>文件是否存在。</summary>
    public Task<bool> ExistsAsync(string blobName, CancellationToken cancellationToken = default)
    {
        return _container.ExistsAsync(blobName, cancellationToken);
    }

    /// <summary>删除文件；不存在不报错。</summary>
    public Task DeleteAsync(string blobName, CancellationToken cancellationToken = default)
    {
        return _container.DeleteAsync(blobName, cancellationToken);
    }
}
