/*
 * DTOs and the app service interface of the file manager: a tenant's stored files.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace RenraTia.Storage;

/// <summary>
/// One stored file, as returned by GetListAsync and UploadAsync. Size is a long, so values above
/// the int range fit.
/// </summary>
public class FileDescriptorDto : EntityDto<Guid>
{
    public string Name { get; set; } = null!;
    public string MimeType { get; set; } = null!;
    public long Size { get; set; }
    public DateTime CreationTime { get; set; }
}

public class GetFilesInput : PagedResultRequestDto
{
    public string? FilterText { get; set; }
}

/// <summary>
/// UploadAsync and DownloadAsync exchange files as IRemoteStreamContent, ABP's stream wrapper that
/// carries the content with its file name and content type. The other methods use the file's Guid
/// id.
/// </summary>
public interface IFileManagerAppService : IApplicationService
{
    Task<PagedResultDto<FileDescriptorDto>> GetListAsync(GetFilesInput input);
    Task<FileDescriptorDto> UploadAsync(IRemoteStreamContent file);
    Task<IRemoteStreamContent> DownloadAsync(Guid id);
    Task DeleteAsync(Guid id);
}
