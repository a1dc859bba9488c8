/*
 * Routes ABP blob operations across several storage backends. Writes go only to the backend named
 * as active in the options, and the save throws if that backend is not registered or not fully
 * configured. Reads and existence checks walk the configured read order and skip unconfigured
 * backends. They log and swallow each backend's errors, so one failure falls through to the next
 * backend. Deletes are tried on every configured backend. Every operation builds the same context
 * from container, blob name and current tenant, so all backends see one consistent key.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.BlobStoring;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Storage;

/// <summary>
/// ABP 文件流程统一入口。
/// </summary>
public class CompositeBlobProvider : BlobProviderBase
{
    /// <summary>
    /// Every registered backend; option values are matched against each backend's Name without
    /// regard to case.
    /// </summary>
    private readonly IEnumerable<IBlobBackend> _backends;
    private readonly FileStorageOptions _options;
    private readonly ICurrentTenant _currentTenant;

    public ILogger<CompositeBlobProvider> Logger { get; set; } = NullLogger<CompositeBlobProvider>.Instance;

    public CompositeBlobProvider(
        IEnumerable<IBlobBackend> backends,
        IOptions<FileStorageOptions> options,
        ICurrentTenant currentTenant)
    {
        _backends = backends;
        _options = options.Value;
        _currentTenant = currentTenant;
    }

    public override async Task SaveAsync(BlobProviderSaveArgs args)
    {
        // Throws before anything is written if the active backend is missing or incompletely
        // configured; there is no fallback for writes.
        var backend = GetActiveBackend();
        var context = CreateContext(args);
        Logger.LogDebug("文件写入 {Provider}：{Container}/{Blob}", backend.Name, context.ContainerName, context.BlobName);
        await backend.SaveAsync(context, args.BlobStream, args.CancellationToken);
    }

    public override async Task<bool> ExistsAsync(BlobProviderExistsArgs args)
    {
        var context = CreateContext(args);
        // The first backend that answers true wins; a backend that throws counts as not having the
        // blob.
        foreach (var backend in GetReadChain())
        {
            if (!backend.IsConfigured)
            {
                continue;
            }

            try
            {
                if (await backend.ExistsAsync(context, args.CancellationToken))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogProbeFailure(backend, context, ex);
            }
        }

        // False means no configured backend in the read order reported the blob, so a backend
        // failure cannot be told apart from absence.
        return false;
    }

    public override async Task<System.IO.Stream?> GetOrNullAsync(BlobProviderGetArgs args)
    {
        var context = CreateContext(args);
        foreach (var backend in GetReadChain())
        {
            if (!backend.IsConfigured)
            {
                continue;
            }

            try
            {
                var stream = await backend.GetOrNullAsync(context, args.CancellationToken);
                if (stream != null)
                {
                    // A hit on any backend other than the active one is logged at debug level so
                    // fallback reads can be traced.
                    if (!backend.Name.Equals(_options.GetActiveProvider(), StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.LogDebug("文件回退命中 {Provider}：{Blob}", backend.Name, context.BlobName);
                    }

                    return stream;
                }
            }
            catch (Exception ex)
            {
                LogProbeFailure(backend, context, ex);
            }
        }

        // Null when every backend in the read chain is unconfigured, lacks the blob, or failed.
        return null;
    }

    public override async Task<bool> DeleteAsync(BlobProviderDeleteArgs args)
    {
        var context = CreateContext(args);
        var deleted = false;
        // Deletes walk all registered backends, not the read order, so a blob held by any
        // configured backend is removed. The result is true if at least one backend reported a
        // deletion.
        foreach (var backend in _backends)
        {
            if (!backend.IsConfigured)
            {
                continue;
            }

            try
            {
                if (await backend.DeleteAsync(context, args.CancellationToken))
                {
                    deleted = true;
                }
            }
            catch (Exception ex)
            {
                // A failing backend is logged and does not stop deletion on the remaining ones.
                Logger.LogWarning(ex, "从 {Provider} 删除文件失败：{Blob}", backend.Name, context.BlobName);
            }
        }

        return deleted;
    }

    private BlobBackendContext CreateContext(BlobProviderArgs args)
    {
        // The tenant id comes from the ambient current tenant, not from the args, so the same blob
        // name is keyed separately per tenant.
        return new BlobBackendContext(args.ContainerName, args.BlobName, _currentTenant.Id);
    }

    private IBlobBackend GetActiveBackend()
    {
        var activeName = _options.GetActiveProvider();
        var backend = _backends.FirstOrDefault(x => x.Name.Equals(activeName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"未找到文件存储后端实现：{activeName}");
        if (!backend.IsConfigured)
        {
            throw new InvalidOperationException($"文件存储后端「{activeName}」配置不完整，请检查 appsettings 的 FileStorage 节。");
        }

        return backend;
    }

    /// <summary>
    /// Lazily yields backends in read-order sequence. A name in the read order with no registered
    /// backend is skipped without error.
    /// </summary>
    private IEnumerable<IBlobBackend> GetReadChain()
    {
        foreach (var name in _options.GetReadOrder())
        {
            var backend = _backends.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (backend != null)
            {
                yield return backend;
            }
        }
    }

    private void LogProbeFailure(IBlobBackend backend, BlobBackendContext context, Exception ex)
    {
        Logger.LogWarning(ex, "读取 {Provider} 失败，继续尝试下一后端：{Blob}", backend.Name, context.BlobName);
    }
}
