/*
 * Accepts invoice uploads and serves them back for download. An upload needs a file name and an
 * allowed extension. It is read into memory under a 10 MiB cap and hashed. When deduplication is
 * on, it may then be pointed at an existing blob found for the same hash, size and provider.
 * Otherwise a tenant quota check runs and a new blob is written. A descriptor records the blob
 * name, hash and provider, and downloads read the blob back through that recorded name.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using RenraTia.AppFileDescriptors;
using RenraTia.Platform;
using RenraTia.Storage;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.BlobStoring;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Platform.Saas;

[Authorize]
public class InvoiceFileAppService : RenraTiaAppService, IInvoiceFileAppService
{
    private readonly IRepository<RenraTia.AppFileDescriptors.AppFileDescriptor, Guid> _fileRepository;
    private readonly IFileDescriptorManager _descriptorManager;
    private readonly IFileStorageProviderInfo _storageProviderInfo;
    /// <summary>
    /// The options value is taken once in the constructor, so the deduplication switch used by
    /// uploads is the one bound when this service is created.
    /// </summary>
    private readonly FileStorageOptions _storageOptions;
    private readonly IBlobContainer<RenraTiaFileContainer> _blobContainer;
    private readonly ITenantQuotaService _quotaService;

    public InvoiceFileAppService(
        IRepository<RenraTia.AppFileDescriptors.AppFileDescriptor, Guid> fileRepository,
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

    public virtual async Task<InvoiceFileDto> UploadAsync(IRemoteStreamContent file)
    {
        if (file == null || file.FileName.IsNullOrWhiteSpace())
        {
            throw new BusinessException("RenraTia:InvoiceFile:FileRequired");
        }

        // Path.GetFileName drops any directory part sent by the client, so "a/b/x.pdf" becomes
        // "x.pdf" before the extension check and before the name is stored.
        var fileName = Path.GetFileName(file.FileName);
        if (!InvoiceFileConsts.IsAllowed(fileName))
        {
            throw new BusinessException("RenraTia:InvoiceFile:UnsupportedType")
                .WithData("fileName", fileName)
                .WithData("allowed", string.Join("、", InvoiceFileConsts.AllowedExtensions));
        }

        const int maxBytes = 10 * 1024 * 1024;
        await using var source = file.GetStream();
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await source.ReadAsync(chunk.AsMemory(0, chunk.Length))) > 0)
        {
            // The check runs before each write, so the excess is never buffered. A file of exactly
            // 10,485,760 bytes (128 reads of 81,920) is accepted, and one byte more fails on the
            // read that would cross the limit.
            if (buffer.Length + read > maxBytes)
            {
                throw new BusinessException("RenraTia:InvoiceFile:TooLarge")
                    .WithData("fileName", fileName)
                    .WithData("maxSizeMb", 10);
            }

            buffer.Write(chunk, 0, read);
        }

        var content = buffer.ToArray();
        // A stream that yields no bytes passes the name and type checks, so emptiness can only be
        // caught here, after reading.
        if (content.Length == 0)
        {
            throw new BusinessException("RenraTia:InvoiceFile:FileRequired").WithData("fileName", fileName);
        }

        var contentHash = FileContentHash.Compute(content);
        var provider = _storageProviderInfo.ActiveProvider;
        var id = GuidGenerator.Create();
        // With deduplication off, blobName starts as null and every upload takes the new-blob
        // branch below.
        var blobName = _storageOptions.Deduplication.Enabled
            ? await _descriptorManager.FindReusableBlobNameAsync(contentHash, content.Length, provider)
            : null;
        // Quota is checked only when a new blob is written; a reused blob gets a new descriptor
        // without any quota check.
        if (blobName == null)
        {
            await _quotaService.EnsureStorageAvailableAsync(content.Length);
            // The blob name comes from the new descriptor id, so it is unique per upload and keeps
            // the original extension, e.g. "invoice/" plus 32 hex digits plus ".pdf".
            blobName = $"invoice/{id:N}{Path.GetExtension(fileName)}";
            using var blobStream = new MemoryStream(content);
            await _blobContainer.SaveAsync(blobName, blobStream, overrideExisting: true);
        }

        // The stored content type comes from the extension-based guess; the client's declared type
        // is not used.
        var descriptor = await _descriptorManager.CreateAsync(
            id, fileName, GuessContentType(fileName),
            blobName, content.Length, contentHash, provider);

        return new InvoiceFileDto
        {
            Id = descriptor.Id,
            Name = descriptor.Name,
            MimeType = descriptor.MimeType,
            Size = descriptor.Size,
            CreationTime = descriptor.CreationTime
        };
    }

    public virtual async Task<IRemoteStreamContent> GetDownloadAsync(Guid id)
    {
        var descriptor = await _fileRepository.GetAsync(id);
        // Descriptors with no BlobName are looked up under their id in "N" format.
        var blobName = descriptor.BlobName ?? descriptor.Id.ToString("N");
        // A descriptor whose blob is gone yields the NotFound business error rather than a storage
        // exception.
        if (!await _blobContainer.ExistsAsync(blobName))
        {
            throw new BusinessException("RenraTia:InvoiceFile:NotFound").WithData("id", id);
        }

        var stream = await _blobContainer.GetAsync(blobName);
        return new RemoteStreamContent(stream, descriptor.Name, descriptor.MimeType);
    }

    /// <summary>
    /// The extension match ignores case through ToLowerInvariant, and unknown extensions fall back
    /// to application/octet-stream.
    /// </summary>
    private static string GuessContentType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        _ => "application/octet-stream"
    };
}
