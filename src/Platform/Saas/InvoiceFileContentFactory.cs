/*
 * Turns an optional stored-file id into stream content, returning null whenever the id, its file
 * descriptor or the blob behind it is missing.
 */
using System;
using System.Threading.Tasks;
using RenraTia.AppFileDescriptors;
using RenraTia.Platform;
using Volo.Abp;
using Volo.Abp.BlobStoring;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Platform.Saas;

internal static class InvoiceFileContentFactory
{
    public static async Task<IRemoteStreamContent?> CreateAsync(
        IRepository<AppFileDescriptor, Guid> fileRepository,
        IBlobContainer<RenraTiaFileContainer> blobContainer,
        Guid? fileId)
    {
        if (fileId == null)
        {
            return null;
        }

        var descriptor = await fileRepository.FindAsync(fileId.Value);
        if (descriptor == null)
        {
            return null;
        }

        // Without a BlobName the blob is looked up under the descriptor id in "N" format, 32 hex
        // digits without hyphens.
        var blobName = descriptor.BlobName ?? descriptor.Id.ToString("N");
        if (!await blobContainer.ExistsAsync(blobName))
        {
            return null;
        }

        var blob = await blobContainer.GetAsync(blobName);

        // Wraps the open blob stream with the descriptor's name and MIME type.
        return new RemoteStreamContent(blob, descriptor.Name, descriptor.MimeType);
    }
}
