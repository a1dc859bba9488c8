/*
 * Stores files as rows in the database blob tables, with one container row per container name and
 * tenant and one blob row per file name inside it. Every operation turns off the automatic tenant
 * filter and matches the tenant explicitly through the container, so the ambient tenant never
 * decides which rows are seen. Save is an upsert of the fully buffered content, and the health
 * check runs save, exists, read and delete on a throwaway host-level file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.BlobStoring.Database;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Storage.Backends;

/// <summary>
/// 数据库存储后端（兜底）。复用项目已有的 ABP Blob Storing 数据库表（AbpBlobs / AbpBlobContainers），
/// 读写时手动带上租户条件，不依赖底层仓储的自动租户过滤。
/// </summary>
public class DatabaseBlobBackend : IBlobBackend, ITransientDependency
{
    private readonly IRepository<DatabaseBlob, Guid> _blobRepository;
    private readonly IRepository<DatabaseBlobContainer, Guid> _containerRepository;
    private readonly IDataFilter _dataFilter;
    private readonly IGuidGenerator _guidGenerator;

    public ILogger<DatabaseBlobBackend> Logger { get; set; } = NullLogger<DatabaseBlobBackend>.Instance;

    public DatabaseBlobBackend(
        IRepository<DatabaseBlob, Guid> blobRepository,
        IRepository<DatabaseBlobContainer, Guid> containerRepository,
        IDataFilter dataFilter,
        IGuidGenerator guidGenerator)
    {
        _blobRepository = blobRepository;
        _containerRepository = containerRepository;
        _dataFilter = dataFilter;
        _guidGenerator = guidGenerator;
    }

    public string Name => "Database";

    public bool IsConfigured => true;

    public string Location => "PostgreSQL · AbpBlobs";

    public async Task SaveAsync(BlobBackendContext context, Stream content, CancellationToken cancellationToken = default)
    {
        // The whole stream is copied into one byte array before any database work, because the row
        // stores the content as a single array; a large upload is therefore held fully in memory.
        byte[] bytes;
        await using (var buffer = new MemoryStream())
        {
            await content.CopyToAsync(buffer, cancellationToken);
            bytes = buffer.ToArray();
        }

        // With the tenant filter off, isolation rests on the container lookup, which matches both
        // the container name and context.TenantId.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var container = await GetOrCreateContainerAsync(context);

            // The blob is looked up by name inside this tenant's container, so equal names in
            // other tenants or containers never collide.
            var blob = await _blobRepository.FindAsync(
                x => x.ContainerId == container.Id && x.Name == context.BlobName,
                includeDetails: true,
                cancellationToken: cancellationToken);

            // When no row exists yet, a new one is inserted with a new id, tagged with the
            // context's tenant, and saved immediately.
            if (blob is null)
            {
                await _blobRepository.InsertAsync(
                    new DatabaseBlob(_guidGenerator.Create(), container.Id, context.BlobName, bytes, context.TenantId),
                    autoSave: true,
                    cancellationToken: cancellationToken);
                return;
            }

            // An existing row keeps its id and only gets the new content, so saving the same name
            // twice overwrites the row instead of adding a second one.
            blob.SetContent(bytes);
            await _blobRepository.UpdateAsync(blob, autoSave: true, cancellationToken: cancellationToken);
        }
    }

    public async Task<bool> ExistsAsync(BlobBackendContext context, CancellationToken cancellationToken = default)
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var container = await FindContainerAsync(context, cancellationToken);
            // No container for this name and tenant means nothing was ever saved there.
            if (container is null)
            {
                return false;
            }

            var blob = await _blobRepository.FindAsync(
                x => x.ContainerId == container.Id && x.Name == context.BlobName,
                cancellationToken: cancellationToken);
            return blob is not null;
        }
    }

    public async Task<Stream?> GetOrNullAsync(BlobBackendContext context, CancellationToken cancellationToken = default)
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var container = await FindContainerAsync(context, cancellationToken);
            if (container is null)
            {
                return null;
            }

            var blob = await _blobRepository.FindAsync(
                x => x.ContainerId == container.Id && x.Name == context.BlobName,
                cancellationToken: cancellationToken);
            // The returned stream wraps the loaded array as read-only, so the caller gets the
            // whole file without further queries.
            return blob is null ? null : new MemoryStream(blob.Content, false);
        }
    }

    public async Task<bool> DeleteAsync(BlobBackendContext context, CancellationToken cancellationToken = default)
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var container = await FindContainerAsync(context, cancellationToken);
            if (container is null)
            {
                // A missing container or blob still returns true, so deleting twice succeeds; this
                // method only ever returns true or throws.
                return true;
            }

            var blob = await _blobRepository.FindAsync(
                x => x.ContainerId == container.Id && x.Name == context.BlobName,
                cancellationToken: cancellationToken);
            if (blob is null)
            {
                return true;
            }

            await _blobRepository.DeleteAsync(blob, autoSave: true, cancellationToken: cancellationToken);
            return true;
        }
    }

    public async Task<BlobBackendHealth> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        // The probe uses its own container with no tenant and a fresh name, so it never touches
        // real files; afterwards only the blob is removed, and the probe container row stays.
        var probe = new BlobBackendContext("renratia-storage-health", $"probe-{Guid.NewGuid():N}.txt", null);
        // The payload is the 16 bytes of a new Guid, so the read-back count must reach 16 for the
        // check to pass.
        var payload = Guid.NewGuid().ToByteArray();

        try
        {
            await SaveAsync(probe, new MemoryStream(payload), cancellationToken);

            var exists = await ExistsAsync(probe, cancellationToken);
            var read = 0;
            await using (var readBack = await GetOrNullAsync(probe, cancellationToken))
            {
                var buffer = new byte[payload.Length];
                if (readBack is not null)
                {
                    read = await readBack.ReadAsync(buffer, cancellationToken);
                }
            }

            await DeleteAsync(probe, cancellationToken);
            stopwatch.Stop();

            // Passes only when the blob was found and the single read returned all 16 bytes; a
            // failed round trip is returned as a result, not thrown.
            var roundTripOk = exists && read == payload.Length;
            return new BlobBackendHealth(Name, FileStorageProviderNames.ToDisplayName(Name), true, roundTripOk,
                roundTripOk ? "写入 / 读取 / 删除往返正常" : "往返校验失败：写入后读回内容不一致",
                stopwatch.ElapsedMilliseconds, Location);
        }
        catch (Exception ex)
        {
            // Any exception in the round trip, such as an unreachable database, becomes a failed
            // result that carries the exception message and the elapsed time.
            stopwatch.Stop();
            Logger.LogWarning(ex, "数据库存储后端自检失败");
            return new BlobBackendHealth(Name, FileStorageProviderNames.ToDisplayName(Name), true, false,
                ex.Message, stopwatch.ElapsedMilliseconds, Location);
        }
    }

    private async Task<DatabaseBlobContainer?> FindContainerAsync(BlobBackendContext context, CancellationToken cancellationToken)
    {
        // Containers are keyed by name and tenant together, so the same name under two tenants
        // gives two separate rows.
        return await _containerRepository.FindAsync(
            x => x.Name == context.ContainerName && x.TenantId == context.TenantId,
            cancellationToken: cancellationToken);
    }

    private async Task<DatabaseBlobContainer> GetOrCreateContainerAsync(BlobBackendContext context)
    {
        // No cancellation token is passed, so the container lookup and insert run to completion
        // even if the save is cancelled.
        var container = await FindContainerAsync(context, CancellationToken.None);
        if (container is not null)
        {
            return container;
        }

        // Created on the first save for this name and tenant and saved at once, so its id is ready
        // for the blob insert that follows.
        container = new DatabaseBlobContainer(_guidGenerator.Create(), context.ContainerName, context.TenantId);
        await _containerRepository.InsertAsync(container, autoSave: true);
        return container;
    }
}
