/*
 * DTOs and the app service interface of the file storage page: overview, backend health and the
 * migration of stored files to another backend.
 */
using Volo.Abp.Application.Services;

namespace RenraTia.Storage;

/// <summary>
/// Result of GetOverviewAsync. ReadOrder is a list of strings. Configuration and Statistics are
/// initialized to null!, so they stay null until they are assigned.
/// </summary>
public class FileStorageOverviewDto
{
    public string ActiveProvider { get; set; } = null!;
    public string ActiveProviderDisplayName { get; set; } = null!;
    public string ActiveLocation { get; set; } = null!;
    public List<string> ReadOrder { get; set; } = [];
    public bool DeduplicationEnabled { get; set; }
    public FileStorageConfigDto Configuration { get; set; } = null!;
    public FileStorageStatisticsDto Statistics { get; set; } = null!;
}

/// <summary>
/// Backend configuration as shown on the page. The S3 fields are plain strings and flags,
/// S3TimeoutSeconds is an int, and FallbackProviders starts empty.
/// </summary>
public class FileStorageConfigDto
{
    public string Provider { get; set; } = null!;
    public List<string> FallbackProviders { get; set; } = [];
    public string FileSystemBasePath { get; set; } = null!;
    public string FileSystemPublicBaseUrl { get; set; } = null!;
    public bool S3Configured { get; set; }
    public string S3ServiceUrl { get; set; } = null!;
    public string S3BucketName { get; set; } = null!;
    public string S3Region { get; set; } = null!;
    public bool S3ForcePathStyle { get; set; }
    public string S3AccessKeyMasked { get; set; } = null!;
    public string S3RootPrefix { get; set; } = null!;
    public string S3PublicBaseUrl { get; set; } = null!;
    public int S3TimeoutSeconds { get; set; }
}

/// <summary>
/// TotalBytes and PhysicalBytes are separate longs. ByProvider holds one FileStorageProviderStatDto
/// per entry and starts as an empty list.
/// </summary>
public class FileStorageStatisticsDto
{
    public int TotalFiles { get; set; }
    public long TotalBytes { get; set; }
    public int UnknownProviderFiles { get; set; }
    public List<FileStorageProviderStatDto> ByProvider { get; set; } = [];
    public long PhysicalBytes { get; set; }
}

/// <summary>
/// One row of FileStorageStatisticsDto.ByProvider: the provider key, its display name, a file count
/// and a byte total.
/// </summary>
public class FileStorageProviderStatDto
{
    public string Provider { get; set; } = null!;
    public string DisplayName { get; set; } = null!;
    public int FileCount { get; set; }
    public long Bytes { get; set; }
}

public class MigrateFileStorageInput
{
    /// <summary>目标后端；留空表示当前写入后端。</summary>
    public string? TargetProvider { get; set; }
    /// <summary>
    /// DryRun defaults to false when the request omits it.
    /// </summary>
    public bool DryRun { get; set; }
    /// <summary>本批最多处理的记录数。</summary>
    public int MaxItems { get; set; } = 100;
    /// <summary>
    /// DeleteSource defaults to false, so a request must set it explicitly.
    /// </summary>
    public bool DeleteSource { get; set; }
}

/// <summary>
/// Result of MigrateAsync. Scanned, Missing, Backfilled, Skipped, Migrated and Failed are separate
/// counters. TargetProvider is non-nullable here, while the input's is nullable. Errors starts
/// empty.
/// </summary>
public class MigrateFileStorageResultDto
{
    public bool DryRun { get; set; }
    public string TargetProvider { get; set; } = null!;
    public string TargetProviderDisplayName { get; set; } = null!;
    public int Scanned { get; set; }
    public int Missing { get; set; }
    public int Backfilled { get; set; }
    public int Skipped { get; set; }
    public int Migrated { get; set; }
    public int Failed { get; set; }
    public long Bytes { get; set; }
    public List<string> Errors { get; set; } = [];
    public long ElapsedMs { get; set; }
}

/// <summary>
/// CheckHealthAsync returns a list of BlobBackendHealth objects directly, not a DTO declared in
/// this file.
/// </summary>
public interface IFileStorageAppService : IApplicationService
{
    Task<FileStorageOverviewDto> GetOverviewAsync();
    Task<List<BlobBackendHealth>> CheckHealthAsync();
    Task<MigrateFileStorageResultDto> MigrateAsync(MigrateFileStorageInput input);
}
