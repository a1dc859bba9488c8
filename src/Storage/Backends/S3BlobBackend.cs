/*
 * Keeps files in an S3-compatible object store (MinIO, Amazon S3, Aliyun OSS) through the shared
 * S3ClientProvider, one object per file under {rootPrefix}/{container}/{tenant}/{name}. It answers
 * to the S3 provider name the configuration uses, and the health check runs a save, exists, read
 * and delete round trip on a throwaway host-level object.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Storage.Backends;

/// <summary>
/// S3 兼容对象存储后端。MinIO / 阿里云 OSS / AWS S3 共用一个客户端，区别只在配置。
/// </summary>
public class S3BlobBackend : IBlobBackend, ITransientDependency
{
    private readonly S3ClientProvider _clientProvider;
    private readonly FileStorageOptions _options;

    /// <summary>
    /// Starts as the no-op logger, so the LogWarning call in CheckHealthAsync still has a target
    /// when nothing assigns this property.
    /// </summary>
    public ILogger<S3BlobBackend> Logger { get; set; } = NullLogger<S3BlobBackend>.Instance;

    public S3BlobBackend(S3ClientProvider clientProvider, IOptions<FileStorageOptions> options)
    {
        _clientProvider = clientProvider;
        _options = options.Value;
    }

    /// <summary>读取顺序里出现的第一个 S3 类后端名（Minio / aliyun-oss / aws），都没有时为 Minio。</summary>
    public string Name => _options.GetReadOrder().FirstOrDefault(x =>
        x is FileStorageProviderNames.Minio or FileStorageProviderNames.AliyunOss or FileStorageProviderNames.Aws)
        ?? FileStorageProviderNames.Minio;

    public bool IsConfigured => _clientProvider.Options.IsConfigured;

    public string Location => $"{(_clientProvider.Options.ServiceUrl.IsNullOrWhiteSpace() ? _clientProvider.Options.Region : _clientProvider.Options.ServiceUrl)} · {_clientProvider.Options.BucketName}";

    private string Bucket => _clientProvider.Options.BucketName;

    private string Key(BlobBackendContext context) => context.GetObjectKey(_clientProvider.Options.RootPrefix);

    public async Task SaveAsync(BlobBackendContext context, Stream content, CancellationToken cancellationToken = default)
    {
        // Only the write path makes sure the bucket exists; the exists, read and delete calls go
        // straight to the client and rely on an earlier save having created it.
        await _clientProvider.EnsureBucketAsync(cancellationToken);
        // AutoCloseStream = false stops the SDK from disposing the caller's stream once the upload
        // ends, so the caller still owns and closes it.
        await _clientProvider.Client.PutObjectAsync(new PutObjectRequest
        {
            BucketName = Bucket,
            Key = Key(context),
            InputStream = content,
            AutoCloseStream = false
        }, cancellationToken);
    }

    public async Task<bool> ExistsAsync(BlobBackendContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            // A metadata (HEAD) request, so the object body is not downloaded. Only a 404 turns
            // into false; access errors or network failures propagate to the caller.
            await _clientProvider.Client.GetObjectMetadataAsync(Bucket, Key(context), cancellationToken);
            return true;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    public async Task<Stream?> GetOrNullAsync(BlobBackendContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            // The caller owns the response stream; disposing it releases the connection.
            var response = await _clientProvider.Client.GetObjectAsync(Bucket, Key(context), cancellationToken);
            return response.ResponseStream;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public async Task<bool> DeleteAsync(BlobBackendContext context, CancellationToken cancellationToken = default)
    {
        // S3 reports success for a delete even when the key does not exist, so the true returned
        // here does not mean an object was actually removed.
        await _clientProvider.Client.DeleteObjectAsync(Bucket, Key(context), cancellationToken);
        return true;
    }

    public async Task<BlobBackendHealth> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        var displayName = FileStorageProviderNames.ToDisplayName(Name);
        // Without bucket and keys the check never contacts the store, and it reports a duration of
        // 0 ms.
        if (!IsConfigured)
        {
            return new BlobBackendHealth(Name, displayName, false, false,
                "未配置：需要填写 FileStorage:S3 的 BucketName、AccessKey、SecretKey", 0, Location);
        }

        var stopwatch = Stopwatch.StartNew();
        // A null tenant gives a host-level key, and the fresh GUID in the name keeps concurrent
        // probes from overwriting each other's object.
        var probe = new BlobBackendContext("renratia-storage-health", $"probe-{Guid.NewGuid():N}.txt", null);
        // Sixteen random bytes, since a GUID is 16 bytes.
        var payload = Guid.NewGuid().ToByteArray();
        try
        {
            await SaveAsync(probe, new MemoryStream(payload), cancellationToken);
            var exists = await ExistsAsync(probe, cancellationToken);
            var read = 0;
            await using (var readBack = await GetOrNullAsync(probe, cancellationToken))
            {
                if (readBack is not null)
                {
                    // Because throwOnEndOfStream is false, a short object does not throw; it
                    // returns a count below 16. Only this count is compared, not the bytes.
                    read = await readBack.ReadAtLeastAsync(new byte[payload.Length], payload.Length, false, cancellationToken);
                }
            }

            await DeleteAsync(probe, cancellationToken);
            stopwatch.Stop();

            // Fails if the metadata request found nothing or fewer than 16 bytes came back, even
            // though no call threw.
            var roundTripOk = exists && read == payload.Length;
            return new BlobBackendHealth(Name, displayName, true, roundTripOk,
                roundTripOk ? "对象存储往返校验通过" : "往返校验失败：写入后读回内容不一致",
                stopwatch.ElapsedMilliseconds, Location);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            Logger.LogWarning(ex, "对象存储后端自检失败");
            // Reaching this point means the backend was configured but the round trip threw, so
            // the exception message becomes the health text.
            return new BlobBackendHealth(Name, displayName, true, false, ex.Message, stopwatch.ElapsedMilliseconds, Location);
        }
    }
}
