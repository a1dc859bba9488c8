using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.BlobStoring;

namespace RenraTia.Storage;

/// <summary>
/// 一个可读可写的 blob 存储后端。
/// </summary>
public interface IBlobBackend
{
    /// <summary>后端标识。</summary>
    string Name { get; }

    /// <summary>后端是否已配置好可用。</summary>
    bool IsConfigured { get; }

    /// <summary>记录用的可读位置。</summary>
    string Location { get; }

    /// <summary>把字节流落到本后端（覆盖）。</summary>
    Task SaveAsync(BlobBackendContext context, Stream content, CancellationToken cancellationToken = default);

    /// <summary>该后端是否已经持有该 blob。</summary>
    Task<bool> ExistsAsync(BlobBackendContext context, CancellationToken cancellationToken = default);

    /// <summary>返回 blob 内容流；不存在返回 null。</summary>
    Task<Stream?> GetOrNullAsync(BlobBackendContext context, CancellationToken cancellationToken = default);

    /// <summary>删除。返回是否真的从这个后端删掉了。</summary>
    Task<bool> DeleteAsync(BlobBackendContext context, CancellationToken cancellationToken = default);

    /// <summary>活性探针。</summary>
    Task<BlobBackendHealth> CheckHealthAsync(CancellationToken cancellationToken = default);
}
