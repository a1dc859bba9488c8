/*
 * Builds one S3 client per process on first use and checks the configured bucket once, creating it
 * when it is missing and creation is allowed. Later calls reuse both the client and the finished
 * check.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Storage;

/// <summary>
/// S3 兼容对象存储客户端的进程级单例，兼容 MinIO、阿里云 OSS、腾讯云 COS、亚马逊 S3。
/// <para>所有兼容厂商都复用同一个客户端，区别只在配置。MinIO 场景下设强制路径风格。</para>
/// </summary>
public class S3ClientProvider : ISingletonDependency
{
    private readonly FileStorageOptions _options;
    private readonly object _lock = new();
    private IAmazonS3? _client;
    /// <summary>
    /// Volatile, so a flag set on one thread is seen by later callers on other threads; once it is
    /// true, EnsureBucketAsync returns at once.
    /// </summary>
    private volatile bool _bucketChecked;

    public ILogger<S3ClientProvider> Logger { get; set; } = NullLogger<S3ClientProvider>.Instance;

    public S3ClientProvider(IOptions<FileStorageOptions> options)
    {
        _options = options.Value;
    }

    public S3StorageOptions Options => _options.S3;

    /// <summary>懒加载并复用底层客户端。</summary>
    public IAmazonS3 Client
    {
        get
        {
            if (_client is not null)
            {
                return _client;
            }

            // The lock makes concurrent first callers build only one client, and ??= keeps a
            // client that another thread already made.
            lock (_lock)
            {
                _client ??= CreateClient();
            }

            return _client;
        }
    }

    /// <summary>首次访问时自动创建存储桶。探测只做一次，避免每次上传都多一次网络往返。</summary>
    public async Task EnsureBucketAsync(CancellationToken cancellationToken = default)
    {
        // When S3 is not configured, nothing is probed and the flag stays false.
        if (_bucketChecked || !_options.S3.IsConfigured)
        {
            return;
        }

        var bucket = _options.S3.BucketName;
        try
        {
            // Listing at most one key is a cheap request, and it fails with 404 when the bucket is
            // missing.
            await Client.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = bucket,
                MaxKeys = 1
            }, cancellationToken);
            _bucketChecked = true;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            if (!_options.S3.AutoCreateBucket)
            {
                // Throwing here leaves the flag false, so the next call probes again.
                throw new InvalidOperationException($"对象存储桶「{bucket}」不存在，且未开启自动创建。");
            }

            await Client.PutBucketAsync(new PutBucketRequest { BucketName = bucket }, cancellationToken);
            Logger.LogInformation("已自动创建对象存储桶 {Bucket}", bucket);
            _bucketChecked = true;
        }
        catch (Exception ex)
        {
            // 权限不足等情况只记日志，交给后续真正的读写操作抛出更准确的错误
            Logger.LogWarning(ex, "对象存储桶探测失败，跳过自动创建：{Bucket}", bucket);
            // Marked as checked anyway, so a failing probe is not repeated on every call.
            _bucketChecked = true;
        }
    }

    private IAmazonS3 CreateClient()
    {
        var s3 = _options.S3;

        // The timeout is at least 5 seconds, and the connect timeout is a third of TimeoutSeconds
        // held between 3 and 10; for example, 30 gives 30 and 10, and 6 gives 6 and 3.
        var config = new AmazonS3Config
        {
            ForcePathStyle = ResolveForcePathStyle(),
            Timeout = TimeSpan.FromSeconds(Math.Max(5, s3.TimeoutSeconds)),
            ConnectTimeout = TimeSpan.FromSeconds(Math.Min(10, Math.Max(3, s3.TimeoutSeconds / 3)))
        };

        if (!string.IsNullOrWhiteSpace(s3.ServiceUrl))
        {
            // A custom endpoint is used with its trailing slash removed, and signing falls back to
            // region us-east-1 when none is set.
            config.ServiceURL = s3.ServiceUrl.TrimEnd('/');
            config.AuthenticationRegion = string.IsNullOrWhiteSpace(s3.Region) ? "us-east-1" : s3.Region;
        }
        else
        {
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(
                string.IsNullOrWhiteSpace(s3.Region) ? "us-east-1" : s3.Region);
        }

        // AWS SDK 的校验和特性较新，兼容部分 MinIO 版本会出现签名问题。
        // 这套配置在新版本 SDK 上等价于「仅在必要时」。
        config.RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED;
        config.ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED;

        return new AmazonS3Client(new BasicAWSCredentials(s3.AccessKey, s3.SecretKey), config);
    }

    private bool ResolveForcePathStyle()
    {
        // An explicit ForcePathStyle setting always wins; otherwise path style is on only when the
        // provider name, trimmed and lowercased, equals minio, as " MinIO " does.
        if (_options.S3.ForcePathStyle.HasValue)
        {
            return _options.S3.ForcePathStyle.Value;
        }

        // 自建 MinIO 多数情况下只能走路径风格
        return _options.Provider.Trim().ToLowerInvariant() == "minio";
    }
}
