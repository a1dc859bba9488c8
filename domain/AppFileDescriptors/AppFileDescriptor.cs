/*
 * A stored file: its name, MIME type and size, the blob it lives in (BlobName; null means the id in
 * "N" format), its content hash and the storage backend that holds it. RenraTiaFileContainer is the
 * general file container ("renratia-files") of these descriptors.
 */
using Volo.Abp.BlobStoring;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.AppFileDescriptors;

public class AppFileDescriptor : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string Name { get; protected set; } = null!;
    public virtual string MimeType { get; protected set; } = null!;
    public virtual string? BlobName { get; protected set; }
    public virtual long Size { get; protected set; }
    public virtual string? ContentHash { get; protected set; }
    public virtual string? StorageProvider { get; protected set; }

    protected AppFileDescriptor()
    {
    }

    public AppFileDescriptor(Guid id, string name, string mimeType, string? blobName = null, long size = 0, string? contentHash = null,
        string? storageProvider = null) : base(id)
    {
        Name = name;
        MimeType = mimeType;
        BlobName = blobName;
        Size = size;
        ContentHash = contentHash;
        StorageProvider = storageProvider;
    }

    /// <summary>Records the storage backend that now holds the blob.</summary>
    public virtual void MarkStored(string storageProvider)
    {
        StorageProvider = storageProvider;
    }
}

[BlobContainerName("renratia-files")]
public class RenraTiaFileContainer
{
}
