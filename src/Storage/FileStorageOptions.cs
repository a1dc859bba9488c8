/*
 * Holds the bound storage settings: the backend that writes go to, the backends read as fallbacks,
 * and separate settings for a local file system store, an S3-compatible object store and
 * deduplication. Helper methods derive the normalized active provider, the full read order and an
 * absolute directory for files from these values.
 */
using System.Collections.Generic;
using System.IO;

namespace RenraTia.Storage;

/// <summary>
/// 文件存储设置：写入使用的后端、兜底读取后端，以及本地文件系统 / S3 兼容对象存储 / 去重的配置。
/// </summary>
public class FileStorageOptions
{
    /// <summary>
    /// 写入文件对象时使用的后端，可选 <c>Database</c>、<c>FileSystem</c>（本地 / 服务器文件系统）、
    /// <c>Minio</c>（MinIO 对象存储）、<c>aliyun-oss</c>（阿里云 OSS）、<c>aws</c>（AWS S3）。
    /// </summary>
    public string Provider { get; set; } = "Database";

    /// <summary>
    /// 兜底读取后端：主后端读不到时按这里的顺序继续读。
    /// </summary>
    public List<string> FallbackProviders { get; set; } = [];

    public FileSystemStorageOptions FileSystem { get; set; } = new();

    public S3StorageOptions S3 { get; set; } = new();

    public DeduplicationOptions Deduplication { get; set; } = new();

    /// <summary>归一化后的写入后端。</summary>
    public string GetActiveProvider()
    {
        return FileStorageProviderNames.Normalize(Provider);
    }

    /// <summary>读取顺序：写入后端（<see cref="Provider"/>）在前，兜底后端去重后排在后面。</summary>
    public List<string> GetReadOrder()
    {
        // The active provider always comes first, and it is passed along so the fallback list is
        // normalized against it.
        var active = GetActiveProvider();
        var result = new List<string> { active };
        result.AddRange(FileStorageProviderNames.NormalizeFallback(FallbackProviders, active));
        return result;
    }
}

public class FileSystemStorageOptions
{
    /// <summary>文件保存目录。留空表示 &lt;content root&gt;/App_Data/files。</summary>
    public string BasePath { get; set; } = string.Empty;

    /// <summary>
    /// 文件的公开访问地址前缀。
    /// </summary>
    public string PublicBaseUrl { get; set; } = string.Empty;

    /// <summary>从 <see cref="BasePath"/> 算绝对目录。</summary>
    public string ResolveBasePath(string contentRootPath)
    {
        // A blank value uses App_Data/files under the content root, a relative path is joined to
        // the content root, and a rooted path is used as given. GetFullPath then resolves segments
        // such as "..", so a content root of /app with BasePath "../data" gives /data.
        var basePath = BasePath.IsNullOrWhiteSpace()
            ? Path.Combine(contentRootPath, "App_Data", "files")
            : Path.IsPathRooted(BasePath) ? BasePath : Path.Combine(contentRootPath, BasePath);
        return Path.GetFullPath(basePath);
    }
}

/// <summary>
/// S3 协议兼容的对象存储后端配置（MinIO / AWS S3 / 阿里云 OSS）。
/// </summary>
public class S3StorageOptions
{
    public string ServiceUrl { get; set; } = string.Empty;

    public string BucketName { get; set; } = string.Empty;

    public string AccessKey { get; set; } = string.Empty;

    public string SecretKey { get; set; } = string.Empty;

    /// <summary>AWS 场景请显式填写，例如 ap-southeast-1。</summary>
    public string Region { get; set; } = string.Empty;

    /// <summary>null 表示按 Provider 决定：Minio 用路径风格，其余用虚拟托管风格。</summary>
    public bool? ForcePathStyle { get; set; }

    public bool AutoCreateBucket { get; set; } = true;

    /// <summary>请求超时，写入 / 迁移大文件可调大。</summary>
    public int TimeoutSeconds { get; set; } = 30;

    public string RootPrefix { get; set; } = string.Empty;

    /// <summary>
    /// 公开访问地址前缀。
    /// </summary>
    public string PublicBaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// A store counts as configured only when bucket, access key and secret key are all non-blank;
    /// ServiceUrl and Region are not checked here.
    /// </summary>
    public bool IsConfigured =>
        !BucketName.IsNullOrWhiteSpace() && !AccessKey.IsNullOrWhiteSpace() && !SecretKey.IsNullOrWhiteSpace();
}

/// <summary>
/// 文件去重开关，默认开启。
/// </summary>
public class DeduplicationOptions
{
    public bool Enabled { get; set; } = true;
}
