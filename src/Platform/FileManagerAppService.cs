/*
 * Stores, lists, serves and removes tenant files. An upload is buffered once so its hash and
 * length are known. It then either points at an already stored blob with the same content or,
 * after a storage quota check, writes a new blob; in both cases it records a descriptor holding
 * the blob name, size, hash and provider. Download and delete take the blob name from the
 * descriptor. Delete removes the descriptor first and removes the blob only when no other
 * descriptor still refers to it, so a shared blob survives until its last reference goes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.AppFileDescriptors;
using RenraTia.Storage;
using RenraTia.Platform.Saas;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.BlobStoring;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Platform;

/// <summary>
/// 文件管理 AppService：上传走 ABP 原生 IRemoteStreamContent，
/// 文件字节由 <see cref="RenraTiaFileContainer"/> 按当前租户选择的 Provider 落盘。
/// </summary>
[Authorize("RenraTia.FileManager")]
public class FileManagerAppService : RenraTiaAppService, IFileManagerAppService
{
    private readonly IRepository<AppFileDescriptor, Guid> _fileRepository;
    private readonly IFileDescriptorManager _descriptorManager;
    private readonly IFileStorageProviderInfo _storageProviderInfo;
    private readonly FileStorageOptions _storageOptions;
    private readonly IBlobContainer<RenraTiaFileContainer> _blobContainer;
    private readonly ITenantQuotaService _quotaService;

    public FileManagerAppService(
        IRepository<AppFileDescriptor, Guid> fileRepository,
        IFileDescriptorManager descriptorManager,
        IFileStorageProviderInfo storageProviderInfo,
        IOptions<FileStorageOptions> storageOptions,
        IBlobContainer<RenraTiaFileContainer> blobContainer,
        ITenantQuotaService quotaService)
    {
        _fileRepository = fileRepository;
        _descriptorManager = descriptorManager;
        _storageProviderInfo = storageProviderInfo;
        _storageOptions = storageOptions.Value;
        _blobContainer = blobContainer;
        _quotaService = quotaService;
    }

    /// <summary>
    /// The filtered set is counted before paging, so TotalCount covers every match, and the page is
    /// taken newest first; for example SkipCount 20 and MaxResultCount 10 return the 21st to 30th
    /// newest matching files.
    /// </summary>
    public virtual async Task<PagedResultDto<FileDescriptorDto>> GetListAsync(GetFilesInput input)
    {
        var query = await _fileRepository.GetQueryableAsync();
        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var filter = input.FilterText!;
            query = query.Where(x => x.Name.Contains(filter) || x.MimeType.Contains(filter));
        }

        var totalCount = await AsyncExecuter.CountAsync(query);
        var items = await AsyncExecuter.ToListAsync(
            query.OrderByDescending(x => x.CreationTime)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount));

        return new PagedResultDto<FileDescriptorDto>(totalCount, items.Select(ToDto).ToList());
    }

    [Authorize("RenraTia.FileManager.Upload")]
    public virtual async Task<FileDescriptorDto> UploadAsync(IRemoteStreamContent file)
    {
        if (file == null || file.FileName.IsNullOrWhiteSpace())
        {
            throw new BusinessException("RenraTia:FileRequired");
        }

        // The id serves both as the descriptor key and as the base of a new blob name, so it is
        // generated before either branch runs.
        var id = GuidGenerator.Create();
        var extension = Path.GetExtension(file.FileName);
        var provider = _storageProviderInfo.ActiveProvider;

        // ABP 上传流只能读一次：先缓冲以便同时算哈希与存入 Blob。
        await using var buffer = await ContentBuffer.ReadAsync(file.GetStream());

        string blobName;
        // 内容去重（设置开启时）：同租户、同 Provider 下命中相同哈希且大小一致的已存 Blob 直接复用。
        var reusable = _storageOptions.Deduplication.Enabled
            ? await _descriptorManager.FindReusableBlobNameAsync(buffer.Hash, buffer.Length, provider)
            : null;

        // When deduplication is disabled, reusable is always null, so every upload writes its own
        // blob and is checked against the quota.
        if (reusable != null)
        {
            blobName = reusable;
        }
        else
        {
            // 存储强制 —— 仅当真的要写入新 Blob 时才校验/计量存储配额
            //（命中去重复用的上传没有新增占用，不计入、也就不应被拦截）。
            await _quotaService.EnsureStorageAvailableAsync(buffer.Length);

            // The blob name is the id in "N" format followed by the original extension;
            // "report.pdf" gives 32 hex digits plus ".pdf", and a name without an extension gives
            // just the hex digits.
            blobName = $"{id:N}{extension}";
            await using var payload = buffer.OpenRead();
            await _blobContainer.SaveAsync(blobName, payload, overrideExisting: true);
        }

        // A descriptor is created in both branches, so a reused blob still gets its own record
        // with this upload's file name; a missing content type is stored as
        // application/octet-stream.
        var descriptor = await _descriptorManager.CreateAsync(
            id,
            file.FileName,
            file.ContentType ?? "application/octet-stream",
            blobName,
            buffer.Length,
            buffer.Hash,
            provider);

        return ToDto(descriptor);
    }

    public virtual async Task<IRemoteStreamContent> DownloadAsync(Guid id)
    {
        var descriptor = await _fileRepository.GetAsync(id);
        var blobName = descriptor.BlobName ?? descriptor.Id.ToString("N"); // null 回退：上线前老数据

        return new RemoteStreamContent(
            await _blobContainer.GetAsync(blobName),
            descriptor.Name,
            descriptor.MimeType);
    }

    [Authorize("RenraTia.FileManager.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        var descriptor = await _fileRepository.GetAsync(id);
        var blobName = descriptor.BlobName ?? descriptor.Id.ToString("N"); // null 回退：上线前老数据

        // The descriptor is deleted before the reference check, and the check is also given this
        // id to exclude, so only other descriptors can keep the blob alive.
        await _fileRepository.DeleteAsync(descriptor);

        // Blob Key 被多个描述记录引用时（去重复用）只在最后一条引用删除时移除实体。
        var stillReferenced = await _descriptorManager.IsBlobReferencedAsync(blobName, id);
        // The existence check means a blob that is already gone does not make the delete fail
        // after the descriptor has been removed.
        if (!stillReferenced && await _blobContainer.ExistsAsync(blobName))
        {
            await _blobContainer.DeleteAsync(blobName);
        }
    }

    private static FileDescriptorDto ToDto(AppFileDescriptor descriptor)
    {
        return new FileDescriptorDto
        {
            Id = descriptor.Id,
            Name = descriptor.Name,
            MimeType = descriptor.MimeType,
            Size = descriptor.Size,
            CreationTime = descriptor.CreationTime
        };
    }
}
