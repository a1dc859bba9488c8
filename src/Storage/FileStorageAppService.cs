/*
 * Serves an admin view and a maintenance operation over uploaded-file records and the blob
 * backends that hold their bytes. The overview combines provider info, configuration with the
 * access key masked, and statistics counted over the host and every tenant, while the health check simply asks
 * each registered backend in turn. Migration picks a configured target backend and loads a bounded
 * batch of records, oldest first, that are not already on the target or marked missing. For each
 * record it finds the file by probing every configured backend, corrects the stored provider name,
 * then copies the file, repoints the record and optionally deletes the source. Failures for a
 * single record are counted and reported instead of aborting the batch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.AppFileDescriptors;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using RenraTia.MultiTenancy;
using Volo.Abp.TenantManagement;

namespace RenraTia.Storage;

/// <summary>
/// 文件存储管理：查看当前写入使用的后端及其配置、探测各 <see cref="IBlobBackend"/> 的可用性、统计文件存量，
/// 并把 <see cref="AppFileDescriptor"/> 记录对应的物理文件从当前所在后端迁移到目标后端。
/// </summary>
[Authorize("RenraTia.FileStorage")]
public class FileStorageAppService
    : RenraTiaAppService, IFileStorageAppService
{
    /// <summary>
    /// Every backend context uses this one container; the record's blob name, or its id, is the key
    /// inside it.
    /// </summary>
    private const string FileContainerName = "renratia-files";

    /// <summary>物理文件已经找不到的记录，统一标成这个值，之后的迁移不再逐个探测。</summary>
    private const string MissingProvider = "missing";

    private readonly IRepository<AppFileDescriptor, Guid> _fileRepository;
    /// <summary>
    /// Probing walks this sequence in the order dependency injection supplies it, so the first
    /// configured backend that reports a blob is taken as its location.
    /// </summary>
    private readonly IEnumerable<IBlobBackend> _backends;
    private readonly IFileStorageProviderInfo _providerInfo;
    private readonly FileStorageOptions _options;
    /// <summary>
    /// Migration and statistics read the host's records and then each tenant's, under its own
    /// scope and so in its own database where it has one.
    /// </summary>
    private readonly ITenantRepository _tenantRepository;

    public FileStorageAppService(
        IRepository<AppFileDescriptor, Guid> fileRepository,
        IEnumerable<IBlobBackend> backends,
        IFileStorageProviderInfo providerInfo,
        IOptions<FileStorageOptions> options,
        ITenantRepository tenantRepository)
    {
        _fileRepository = fileRepository;
        _backends = backends;
        _providerInfo = providerInfo;
        _options = options.Value;
        _tenantRepository = tenantRepository;
    }

    public virtual async Task<FileStorageOverviewDto> GetOverviewAsync()
    {
        var activeProvider = _providerInfo.ActiveProvider;

        var overview = new FileStorageOverviewDto
        {
            ActiveProvider = activeProvider,
            ActiveProviderDisplayName = FileStorageProviderNames.ToDisplayName(activeProvider),
            ActiveLocation = _providerInfo.ActiveLocation,
            ReadOrder = _providerInfo.ReadOrder.ToList(),
            DeduplicationEnabled = _options.Deduplication.Enabled,
            Configuration = BuildConfigurationDto(),
            Statistics = await BuildStatisticsAsync(),
        };

        return overview;
    }

    /// <summary>
    /// Backends are checked one after another and the results keep the backend order; nothing here
    /// catches exceptions, so a check that throws ends the whole call.
    /// </summary>
    public virtual async Task<List<BlobBackendHealth>> CheckHealthAsync()
    {
        var results = new List<BlobBackendHealth>();
        foreach (var backend in _backends)
        {
            results.Add(await backend.CheckHealthAsync());
        }

        return results;
    }

    public virtual async Task<MigrateFileStorageResultDto> MigrateAsync(MigrateFileStorageInput input)
    {
        // A null TargetProvider means the active write provider; either way the name is
        // normalized, and that normalized form is what gets matched, counted and stored on
        // records.
        var targetName = FileStorageProviderNames.Normalize(input.TargetProvider ?? _providerInfo.ActiveProvider);
        // Matching is case-insensitive; an unknown name or an unconfigured backend throws before
        // any record is read.
        var target = _backends.FirstOrDefault(x => x.Name.Equals(targetName, StringComparison.OrdinalIgnoreCase))
            ?? throw new BusinessException("RenraTia:FileStorage:UnknownProvider")
                .WithData("provider", targetName);
        if (!target.IsConfigured)
        {
            throw new BusinessException("RenraTia:FileStorage:ProviderNotConfigured")
                .WithData("provider", targetName);
        }

        var stopwatch = Stopwatch.StartNew();
        var result = new MigrateFileStorageResultDto
        {
            DryRun = input.DryRun,
            TargetProvider = targetName,
            TargetProviderDisplayName = FileStorageProviderNames.ToDisplayName(targetName),
        };

        // The host's records, then each tenant's in its own scope, so its database and its backend
        // context are the record's own; MaxItems caps the whole call.
        foreach (var tenantId in (await _tenantRepository.GetHostAndTenantIdsAsync()).TakeWhile(_ => result.Scanned < input.MaxItems))
        using (CurrentTenant.Change(tenantId))
        {
            // Takes records with no provider yet, or recorded on another provider and not marked
            // missing, oldest first within each scope; a real run moves or marks the records it
            // handles, so repeated calls work through the backlog, while a dry run changes nothing
            // and sees the same batch again.
            var descriptors = await AsyncExecuter.ToListAsync(
                (await _fileRepository.GetQueryableAsync())
                    .Where(x => x.StorageProvider == null
                             || (x.StorageProvider != targetName && x.StorageProvider != MissingProvider))
                    .OrderBy(x => x.CreationTime)
                    .Take(input.MaxItems - result.Scanned));

            foreach (var descriptor in descriptors)
            {
                result.Scanned++;
                // Records without a BlobName are keyed by their id written as 32 hex digits
                // without hyphens.
                var blobKey = descriptor.BlobName ?? descriptor.Id.ToString("N");
                var context = new BlobBackendContext(FileContainerName, blobKey, descriptor.TenantId);
                try
                {
                    // Every configured backend is probed, not only the recorded one, so a stale
                    // StorageProvider value cannot hide where the file really is.
                    var source = await FindLocationAsync(context);
                    if (source == null)
                    {
                        // 所有后端都拿不到但记录还在的文件：标记成 missing，之后的迁移不再重复探测。
                        result.Missing++;
                        result.Errors.Add($"{descriptor.Name}（{descriptor.Id:N}）：所有后端均找不到物理文件");
                        if (!input.DryRun)
                        {
                            descriptor.MarkStored(MissingProvider);
                            await _fileRepository.UpdateAsync(descriptor, autoSave: true);
                        }

                        continue;
                    }

                    // This also covers records with a null provider; in a dry run it only counts,
                    // and a backfilled record found off the target is counted as Migrated as well.
                    if (!string.Equals(descriptor.StorageProvider, source.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        // 历史数据没标过实际后端，先把记录对齐到真实位置。
                        result.Backfilled++;
                        if (!input.DryRun)
                        {
                            descriptor.MarkStored(source.Name);
                            await _fileRepository.UpdateAsync(descriptor, autoSave: true);
                        }
                    }

                    // Mostly reached by backfilled records, because the query already leaves out
                    // records whose provider equals the target.
                    if (source.Name.Equals(targetName, StringComparison.OrdinalIgnoreCase))
                    {
                        // 在目标后端的文件本来就已经归位，不算「待迁移」，单独计数避免把已迁移的文件算成失败。
                        result.Skipped++;
                        continue;
                    }

                    // A dry run counts the recorded Size without reading any content, so an
                    // unreadable source shows up as Missing only in a real run.
                    if (input.DryRun)
                    {
                        result.Migrated++;
                        result.Bytes += descriptor.Size;
                        continue;
                    }

                    // The stream stays open through the save and the optional delete and is
                    // disposed when the try block ends.
                    await using var content = await source.GetOrNullAsync(context);
                    // A blob that passed the probe but now reads as null is counted Missing
                    // without an error entry and without marking the record, so a later run tries
                    // it again.
                    if (content == null)
                    {
                        result.Missing++;
                        continue;
                    }

                    // The order matters: if saving fails the record still points at the source,
                    // and if the update fails the file sits on both backends with the record
                    // unchanged.
                    await target.SaveAsync(context, content);
                    descriptor.MarkStored(targetName);
                    await _fileRepository.UpdateAsync(descriptor, autoSave: true);

                    if (input.DeleteSource)
                    {
                        // 放在「目标写盘 + 记录已更新」之后：源文件删除失败也不会把记录指向一个删了的对象。
                        await source.DeleteAsync(context);
                    }

                    result.Migrated++;
                    // Bytes adds the recorded Size, not the number of bytes actually streamed.
                    result.Bytes += descriptor.Size;
                }
                catch (Exception ex)
                {
                    // Work finished earlier for this record, such as a backfill update, stays
                    // saved even though the record is counted as failed.
                    result.Failed++;
                    result.Errors.Add($"{descriptor.Name}（{descriptor.Id:N}）：{ex.Message}");
                }
            }
        }

        stopwatch.Stop();
        result.ElapsedMs = stopwatch.ElapsedMilliseconds;
        return result;
    }

    /// <summary>
    /// Returns the first configured backend whose ExistsAsync answers true; a backend that throws
    /// is logged and skipped, so a file held only on an unreachable backend comes back null and the
    /// caller marks it missing.
    /// </summary>
    private async Task<IBlobBackend> FindLocationAsync(BlobBackendContext context)
    {
        foreach (var backend in _backends.Where(x => x.IsConfigured))
        {
            try
            {
                if (await backend.ExistsAsync(context))
                {
                    return backend;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "探测后端 {Provider} 失败：{Blob}", backend.Name, context.BlobName);
            }
        }

        return null;
    }

    private async Task<FileStorageStatisticsDto> BuildStatisticsAsync()
    {
        var statistics = new FileStorageStatisticsDto();
        // Summed over the host's records and each tenant's, read in its own scope.
        foreach (var tenantId in await _tenantRepository.GetHostAndTenantIdsAsync())
        using (CurrentTenant.Change(tenantId))
        {
            var queryable = await _fileRepository.GetQueryableAsync();

            var files = await AsyncExecuter.CountAsync(queryable);
            statistics.TotalFiles += files;
            // When there are no rows the sum query is skipped and nothing is added.
            statistics.TotalBytes += files == 0
                ? 0
                : await AsyncExecuter.SumAsync(queryable, x => x.Size);
            // Counts only records with a null provider; records marked missing get their own entry
            // in ByProvider instead.
            statistics.UnknownProviderFiles += await AsyncExecuter.CountAsync(
                queryable.Where(x => x.StorageProvider == null));

            // Grouped in the database by provider, with null as its own group, which appears below
            // as an empty Provider string.
            var byProvider = await AsyncExecuter.ToListAsync(
                queryable
                    .GroupBy(x => x.StorageProvider)
                    .Select(g => new
                    {
                        Provider = g.Key,
                        Count = g.Count(),
                        Bytes = g.Sum(x => x.Size),
                    }));
            foreach (var item in byProvider)
            {
                // One entry per provider, whichever scopes its records come from.
                var stat = statistics.ByProvider.FirstOrDefault(x => x.Provider == (item.Provider ?? string.Empty));
                if (stat == null)
                {
                    stat = new FileStorageProviderStatDto
                    {
                        Provider = item.Provider ?? string.Empty,
                        DisplayName = item.Provider == null
                            ? "未标记（历史数据）"
                            : item.Provider == MissingProvider
                                ? "物理文件缺失"
                                : FileStorageProviderNames.ToDisplayName(item.Provider),
                    };
                    statistics.ByProvider.Add(stat);
                }

                stat.FileCount += item.Count;
                stat.Bytes += item.Bytes;
            }

            // 按 BlobName 去重后再统计物理体积：多条记录可能指向同一物理文件。
            var descriptorsForPhysical = await AsyncExecuter.ToListAsync(
                queryable.Select(x => new
                {
                    Id = x.Id,
                    BlobName = x.BlobName,
                    Size = x.Size,
                }));
            // Records sharing a BlobName count once, at their largest Size, and all names and
            // sizes are loaded into memory for this. For example, blob "a" with sizes 100 and 120
            // plus blob "b" with size 50 gives 170. Each scope's blobs are its own.
            statistics.PhysicalBytes += descriptorsForPhysical
                .GroupBy(x => x.BlobName ?? x.Id.ToString("N"))
                .Sum(g => g.Max(x => x.Size));
        }

        return statistics;
    }

    private FileStorageConfigDto BuildConfigurationDto()
    {
        var s3 = _options.S3;
        // When ForcePathStyle is unset, path style is reported only if Provider, trimmed and
        // lowercased, is "minio"; the secret key is never copied into the DTO, and the access key
        // goes through MaskSecret.
        return new FileStorageConfigDto
        {
            Provider = _options.Provider,
            FallbackProviders = _options.GetReadOrder(),
            FileSystemBasePath = _options.FileSystem.BasePath,
            FileSystemPublicBaseUrl = _options.FileSystem.PublicBaseUrl,
            S3Configured = s3.IsConfigured,
            S3ServiceUrl = s3.ServiceUrl,
            S3BucketName = s3.BucketName,
            S3Region = s3.Region,
            S3ForcePathStyle = s3.ForcePathStyle
                ?? _options.Provider.Trim().ToLowerInvariant() == "minio",
            S3AccessKeyMasked = MaskSecret(s3.AccessKey),
            S3RootPrefix = s3.RootPrefix,
            S3PublicBaseUrl = s3.PublicBaseUrl,
            S3TimeoutSeconds = s3.TimeoutSeconds,
        };
    }

    /// <summary>
    /// Null or blank gives an empty string. A value longer than 8 characters keeps its first and
    /// last 4 characters around four asterisks, so "ABCDEFGHIJKL" becomes "ABCD****IJKL". A value
    /// of 8 characters or fewer becomes one asterisk per character, so a 6-character value becomes
    /// "******".
    /// </summary>
    private static string MaskSecret(string value)
    {
        if (value.IsNullOrWhiteSpace())
        {
            return string.Empty;
        }

        if (value.Length > 8)
        {
            return value[..4] + "****" + value[^4..];
        }

        return new string('*', value.Length);
    }
}
