/*
 * DTOs and the app service interface of spreadsheet imports.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace RenraTia.Platform.Importing;

public interface IImportAppService : IApplicationService
{
    Task<List<ImportSceneDto>> GetScenesAsync();
    Task<PagedResultDto<ImportSessionDto>> GetSessionsAsync(GetImportSessionsInput input);
    /// <summary>
    /// Rows are paged per session using the plain PagedResultRequestDto.
    /// </summary>
    Task<PagedResultDto<ImportSessionRowDto>> GetRowsAsync(Guid sessionId, PagedResultRequestDto input);
    /// <summary>
    /// Takes a scene key and the file as a stream, and returns the resulting session.
    /// </summary>
    Task<ImportSessionDto> UploadAsync(string scene, IRemoteStreamContent file);
    /// <summary>
    /// The template is fetched per scene and returned as a stream.
    /// </summary>
    Task<IRemoteStreamContent> DownloadTemplateAsync(string scene);
}

public class ImportSceneDto
{
    public string Scene { get; set; } = null!;
    public string DisplayName { get; set; } = null!;
    public bool CanImport { get; set; }
}

public class GetImportSessionsInput : PagedResultRequestDto
{
    public string? Scene { get; set; }
}

public class ImportSessionDto : EntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public string Scene { get; set; } = null!;
    public string FileName { get; set; } = null!;
    public ImportSessionStatus Status { get; set; }
    /// <summary>
    /// The row totals are three separate ints.
    /// </summary>
    public int TotalRows { get; set; }
    public int SuccessRows { get; set; }
    public int FailedRows { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime? CompletionTime { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ImportSessionRowDto : EntityDto<Guid>
{
    /// <summary>
    /// RowNumber identifies the row. Error and Summary are both nullable.
    /// </summary>
    public int RowNumber { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Summary { get; set; }
}
