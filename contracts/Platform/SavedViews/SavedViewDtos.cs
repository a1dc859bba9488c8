/*
 * DTOs and the app service interface of the saved views of a page.
 */
using Volo.Abp.Application.Services;

namespace RenraTia.Platform.SavedViews;

/// <summary>
/// Input of SaveAsync: the page key the view belongs to, the view's name, and an optional query
/// string, which may be null.
/// </summary>
public class SaveSavedViewDto
{
    public string PageKey { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? QueryString { get; set; }
}

public class SavedViewDto
{
    public Guid Id { get; set; }
    public string PageKey { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? QueryString { get; set; }
    public bool IsDefault { get; set; }
}

/// <summary>
/// GetListAsync is scoped by a page key, while DeleteAsync and SetDefaultAsync take a single view's
/// Id.
/// </summary>
public interface ISavedViewAppService : IApplicationService
{
    Task<List<SavedViewDto>> GetListAsync(string pageKey);
    Task<SavedViewDto> SaveAsync(SaveSavedViewDto input);
    Task DeleteAsync(Guid id);
    Task SetDefaultAsync(Guid id);
}
