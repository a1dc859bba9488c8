/*
 * The export center's data sources (providers with their descriptors and the request they read) and
 * the store that keeps the finished files in the blob container "export-files".
 */
using Volo.Abp.BlobStoring;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Exporting;

public interface IExportProvider
{
    string Key { get; }
    ExportProviderDescriptor Descriptor { get; }
    IAsyncEnumerable<Dictionary<string, object?>> ReadAsync(ExportRequest request, CancellationToken cancellationToken = default);
}

public class ExportRequest
{
    public string? FilterText { get; init; }
    public DateTime? StartTime { get; init; }
    public DateTime? EndTime { get; init; }
    public Guid? TenantId { get; init; }
}

/// <summary>
/// What the export center shows of a provider.
/// </summary>
public class ExportProviderDescriptor
{
    public string Key { get; }
    public string DisplayName { get; }
    public string Description { get; }
    public bool SupportsDateRange { get; }
    public bool SupportsFilter { get; }
    public string? FilterPlaceholder { get; }
    /// <summary>The sides (host, tenant or both) the provider is offered on.</summary>
    public MultiTenancySides Side { get; }
    public string? RequiredPermission { get; }

    public ExportProviderDescriptor(string key, string displayName, string description, bool supportsDateRange,
        bool supportsFilterText, string? filterTextLabel, MultiTenancySides allowedSides, string? operationName = null)
    {
        Key = key;
        DisplayName = displayName;
        Description = description;
        SupportsDateRange = supportsDateRange;
        SupportsFilter = supportsFilterText;
        FilterPlaceholder = filterTextLabel;
        Side = allowedSides;
        RequiredPermission = operationName;
    }
}

public interface IExportFileStore
{
    Task SaveAsync(string blobName, Stream content, CancellationToken cancellationToken = default);
    Task<Stream> GetAsync(string blobName, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(string blobName, CancellationToken cancellationToken = default);
    Task DeleteAsync(string blobName, CancellationToken cancellationToken = default);
}

[BlobContainerName("export-files")]
public class ExportFileContainer
{
}
