/*
 * Keeps files on local disk under a root folder resolved once, laid out as root, container, tenant
 * and file name. Every path goes through ResolvePath, which refuses names that escape the root. A
 * save writes a temporary file beside the target and then moves it over the final name. A read
 * returns an open file stream that the caller must dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Storage.Backends;

/// <summary>
/// 本地磁盘存储后端。文件落在本地的固定目录里，按 {容器}/{租户}/{文件名} 三级目录组织。
/// <para>适用于单机、家用 NAS 场景；单机升级为多机时，换用对象存储后端即可，无需改动上层。</para>
/// </summary>
public class FileSystemBlobBackend : IBlobBackend, ITransientDependency
{
    private readonly FileStorageOptions _options;
    private readonly string _rootPath;

    public ILogger<FileSystemBlobBackend> Logger { get; set; } = NullLogger<FileSystemBlobBackend>.Instance;

    public FileSystemBlobBackend(IOptions<FileStorageOptions> options, IHostEnvironment hostEnvironment)
    {
        _options = options.Value;
        // ResolveBasePath receives the host's content root, and its result stays fixed for this
        // instance's lifetime.
        _rootPath = _options.FileSystem.ResolveBasePath(hostEnvironment.ContentRootPath);
    }

    public string Name => "FileSystem";

    public bool IsConfigured => true;

    public string Location => _rootPath;

    public async Task SaveAsync(BlobBackendContext context, Stream content, CancellationToken cancellationToken = default)
    {
        var path = ResolvePath(context);
        var directory = Path.GetDirectoryName(path)!;
        // Creates the container and tenant folders on the first save and does nothing when they
        // already exist.
        Directory.CreateDirectory(directory);

        // 先写临时文件再原子替换，避免并发写入或写入中途中断留下半截文件。
        // 临时文件名带随机数，多节点同时写同一容器时互不覆盖。
        var tempPath = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails instead of reusing an existing file, and FileShare.None keeps other
            // handles out while the copy runs.
            await using (var target = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write,
                             FileShare.None, 81920, useAsync: true))
            {
                await content.CopyToAsync(target, cancellationToken);
            }

            // File.Move 在 Unix 上用 rename(2)，同卷内是原子操作
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            // Any failure removes the partial temp file and rethrows the original exception, so
            // the previous target file is left as it was.
            SafeDelete(tempPath);
            throw;
        }
    }

    public Task<bool> ExistsAsync(BlobBackendContext context, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(File.Exists(ResolvePath(context)));
    }

    public Task<Stream?> GetOrNullAsync(BlobBackendContext context, CancellationToken cancellationToken = default)
    {
        var path = ResolvePath(context);
        if (!File.Exists(path))
        {
            return Task.FromResult<Stream?>(null);
        }

        // Sharing read, write and delete lets other readers, saves and deletes proceed while this
        // stream is open; the caller owns the stream and must dispose it.
        Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 81920, useAsync: true);
        return Task.FromResult<Stream?>(stream);
    }

    public Task<bool> DeleteAsync(BlobBackendContext context, CancellationToken cancellationToken = default)
    {
        var path = ResolvePath(context);
        try
        {
            // A file that is already gone counts as deleted and returns true; only an exception,
            // which is logged, gives false.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "删除本地文件失败：{Path}", path);
            return Task.FromResult(false);
        }
    }

    public async Task<BlobBackendHealth> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var probe = new BlobBackendContext("renratia-storage-health", $"probe-{Guid.NewGuid():N}.txt", null);
        var payload = Guid.NewGuid().ToByteArray();

        try
        {
            // Creates the root up front, so a root that cannot be created fails here and is
            // reported through the catch below.
            Directory.CreateDirectory(_rootPath);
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

            // Passes only when the file existed after the save and the single read returned all 16
            // payload bytes.
            var roundTripOk = exists && read == payload.Length;
            return new BlobBackendHealth(Name, FileStorageProviderNames.ToDisplayName(Name), true, roundTripOk,
                roundTripOk ? "目录可写，往返校验通过" : "往返校验失败：写入后读回内容不一致",
                stopwatch.ElapsedMilliseconds, Location);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            Logger.LogWarning(ex, "本地磁盘存储后端自检失败");
            return new BlobBackendHealth(Name, FileStorageProviderNames.ToDisplayName(Name), true, false,
                ex.Message, stopwatch.ElapsedMilliseconds, Location);
        }
    }

    private string ResolvePath(BlobBackendContext context)
    {
        var relative = $"{context.ContainerName}/{context.GetRelativePath()}";
        // GetFullPath folds away dot segments, so the check below sees the real target; for
        // example, container course and name ../../../x resolve one level above the root.
        var fullPath = Path.GetFullPath(Path.Combine(_rootPath, relative.Replace('/', Path.DirectorySeparatorChar)));

        // 防止文件名里带 ../ 这类字符跳出根目录
        if (!fullPath.StartsWith(_rootPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))
        {
            // Reached when the resolved path does not start with the root plus a separator, so a
            // sibling folder such as root-old is refused as well; the comparison ignores case.
            throw new InvalidOperationException("非法的文件路径：" + context.BlobName);
        }

        return fullPath;
    }

    private static void SafeDelete(string path)
    {
        // Swallows every error so that cleanup never replaces the exception that caused it.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // 清理临时文件失败不影响主流程
        }
    }
}
