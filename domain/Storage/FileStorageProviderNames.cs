/*
 * Names of the file storage backends as configuration may spell them (case-insensitive, with a
 * few aliases), normalized to the names the backends report, with their display names; a
 * health-check result of one backend; and the content hash used for deduplication.
 */
using System.Security.Cryptography;

namespace RenraTia.Storage;

public static class FileStorageProviderNames
{
    public const string Database = "Database";
    public const string FileSystem = "FileSystem";
    public const string Minio = "Minio";
    public const string AliyunOss = "aliyun-oss";
    public const string Aws = "aws";

    /// <summary>Known names, or the given name trimmed; blank means Database.</summary>
    public static string Normalize(string? name)
    {
        var value = (name ?? string.Empty).Trim();
        return value.ToLowerInvariant() switch
        {
            "" or "database" or "db" => Database,
            "filesystem" or "file" or "local" => FileSystem,
            "minio" => Minio,
            "aliyun-oss" or "aliyun" or "oss" => AliyunOss,
            "aws" or "s3" => Aws,
            _ => value
        };
    }

    /// <summary>Fallback read order: normalized, without duplicates and without the active provider.</summary>
    public static IEnumerable<string> NormalizeFallback(List<string>? fallbacks, string activeProvider)
        => (fallbacks ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(Normalize)
            .Where(x => !string.Equals(x, activeProvider, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    public static string ToDisplayName(string name) => Normalize(name) switch
    {
        Database => "数据库",
        FileSystem => "本地文件系统",
        Minio => "MinIO",
        AliyunOss => "阿里云 OSS",
        Aws => "Amazon S3",
        var other => other
    };
}

public record BlobBackendHealth(
    string Name,
    string DisplayName,
    bool IsConfigured,
    bool Healthy,
    string Message,
    long ElapsedMs,
    string Location);

public static class FileContentHash
{
    /// <summary>Lower-case hex SHA-256 of the content.</summary>
    public static string Compute(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static async Task<string> ComputeAsync(Stream stream, CancellationToken cancellationToken = default)
        => Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
}
