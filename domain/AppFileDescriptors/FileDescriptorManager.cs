/*
 * File records of stored blobs: finds a blob of the current tenant with the same content (hash,
 * size and backend) that a new upload can reuse, records a file, and tells whether a blob is still
 * referenced by another record.
 */
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace RenraTia.AppFileDescriptors;

public interface IFileDescriptorManager
{
    Task<string?> FindReusableBlobNameAsync(string contentHash, long size, string provider);

    Task<AppFileDescriptor> CreateAsync(Guid id, string fileName, string contentType, string blobName, long size, string contentHash, string provider);

    Task<bool> IsBlobReferencedAsync(string blobName, Guid excludeId);
}

public class FileDescriptorManager : DomainService, IFileDescriptorManager
{
    private readonly IRepository<AppFileDescriptor, Guid> _fileRepository;

    public FileDescriptorManager(IRepository<AppFileDescriptor, Guid> fileRepository)
    {
        _fileRepository = fileRepository;
    }

    public async Task<string?> FindReusableBlobNameAsync(string contentHash, long size, string provider)
    {
        var match = await _fileRepository.FirstOrDefaultAsync(x =>
            x.ContentHash == contentHash && x.Size == size && x.StorageProvider == provider && x.BlobName != null);
        return match?.BlobName;
    }

    public async Task<AppFileDescriptor> CreateAsync(Guid id, string fileName, string contentType, string blobName, long size, string contentHash, string provider)
    {
        return await _fileRepository.InsertAsync(
            new AppFileDescriptor(id, fileName, contentType, blobName, size, contentHash, provider), autoSave: true);
    }

    public async Task<bool> IsBlobReferencedAsync(string blobName, Guid excludeId)
    {
        return await _fileRepository.AnyAsync(x => x.Id != excludeId && x.BlobName == blobName);
    }
}
