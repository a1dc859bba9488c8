/*
 * Buffers an upload so it can be read more than once, and records its length and content hash. A
 * seekable source no larger than the threshold is copied into memory. Everything else, including
 * any non-seekable stream, is written to a uniquely named temp file and read back to compute the
 * hash. OpenRead gives out a new stream over whichever store was used, and disposal frees the
 * memory or deletes the temp file.
 */
namespace RenraTia.Storage;

using System;
using System.Buffers;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Content;

/// <summary>
/// 上传内容的可重读缓冲：小文件走内存，大文件落临时文件回读。
/// </summary>
public sealed class ContentBuffer : IAsyncDisposable
{
    /// <summary>超过该阈值落临时文件，避免并发上传在内存中堆积超大对象。</summary>
    private const int MemoryThresholdBytes = 33554432;

    /// <summary>
    /// Exactly one of _memory and _tempPath is set, depending on which path ReadAsync took.
    /// </summary>
    private readonly MemoryStream? _memory;
    private readonly string? _tempPath;

    private ContentBuffer(MemoryStream? memory, string? tempPath, long length, string hash)
    {
        _memory = memory;
        _tempPath = tempPath;
        Length = length;
        Hash = hash;
    }

    public long Length { get; }

    public string Hash { get; }

    /// <summary>消费来源流：长度已知小文件直接内存拷贝，其余走临时文件并回读计算指纹。</summary>
    public static async Task<ContentBuffer> ReadAsync(Stream source, CancellationToken cancellationToken = default)
    {
        MemoryStream? memory = null;
        string? tempPath = null;
        try
        {
            string hash;
            long length;
            // A non-seekable source is never measured, so it always goes to a temp file even when
            // it is small.
            if (source.CanSeek && source.Length <= MemoryThresholdBytes)
            {
                memory = new MemoryStream((int)source.Length);
                await source.CopyToAsync(memory, cancellationToken);
                length = memory.Length;
                // The internal buffer can be longer than the data, so the hash is taken over
                // exactly the first Length bytes.
                hash = FileContentHash.Compute(memory.GetBuffer().AsSpan(0, (int)memory.Length));
                memory.Position = 0;
            }
            else
            {
                // A new Guid in the name, together with CreateNew, keeps this upload from reusing
                // or overwriting another upload's file.
                tempPath = Path.Combine(Path.GetTempPath(), $"renratia-upload-{Guid.NewGuid():N}.tmp");
                await using (var file = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                {
                    await source.CopyToAsync(file, cancellationToken);
                }

                // The write handle is closed first, so the file is complete when it is reopened
                // for reading.
                await using var readBack = new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
                length = readBack.Length;
                hash = await FileContentHash.ComputeAsync(readBack, cancellationToken);
            }

            return new ContentBuffer(memory, tempPath, length, hash);
        }
        catch
        {
            // On any failure, including cancellation, the memory buffer is released and any
            // partial temp file is removed before the exception is rethrown.
            memory?.Dispose();
            if (tempPath != null && File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { /* 清理失败留给临时目录 */ }
            }

            throw;
        }
    }

    public Stream OpenRead()
    {
        if (_memory != null)
        {
            // 共享内部缓冲，避免复制
            return new MemoryStream(_memory.GetBuffer(), 0, (int)_memory.Length, writable: false);
        }

        // The temp file is reopened on each call, and FileShare.Read lets several readers be open
        // at once.
        return new FileStream(_tempPath!, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
    }

    public ValueTask DisposeAsync()
    {
        _memory?.Dispose();
        if (_tempPath != null && File.Exists(_tempPath))
        {
            // A failed delete is ignored, so disposal never throws because of the temp file.
            try { File.Delete(_tempPath); } catch { /* 删除失败不影响业务 */ }
        }

        return ValueTask.CompletedTask;
    }
}
