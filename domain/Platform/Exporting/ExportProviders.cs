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
/// What the export center shows of a provider. The providers name the same eight arguments in
/// several wordings; each wording has its constructor, told apart by a trailing marker parameter
/// of its own type where the argument types are the same.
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
        bool supportsFilterText, string? filterTextLabel, MultiTenancySides allowedSides, string? operationName)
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

    public ExportProviderDescriptor(string key, string displayName, string description, bool supportsTimeRange,
        bool supportsFilterText, string? filterPlaceholder, MultiTenancySides side)
        : this(key, displayName, description, supportsTimeRange, supportsFilterText, filterPlaceholder, side, null)
    {
    }

    public ExportProviderDescriptor(string Key, string DisplayName, string Description, bool HasDateRange,
        bool SupportsKeyword, string? KeywordHint, MultiTenancySides AllowedTenancySides, byte _ = 0)
        : this(Key, DisplayName, Description, HasDateRange, SupportsKeyword, KeywordHint, AllowedTenancySides, null)
    {
    }

    public ExportProviderDescriptor(string key, string displayName, string description, bool TimeField,
        bool FilterField, string? FilterPlaceholder, MultiTenancySides ContextSide, short _ = 0)
        : this(key, displayName, description, TimeField, FilterField, FilterPlaceholder, ContextSide, null)
    {
    }

    public ExportProviderDescriptor(string key, string displayName, string description, bool defaultFrom,
        bool defaultTo, string? filterHint, MultiTenancySides multiTenancySide, int _ = 0)
        : this(key, displayName, description, defaultFrom, defaultTo, filterHint, multiTenancySide, null)
    {
    }

    public ExportProviderDescriptor(string key, string displayName, string description, bool IsDateRangeRequired,
        bool SupportsFilter, string? FilterDescription)
        : this(key, displayName, description, IsDateRangeRequired, SupportsFilter, FilterDescription, MultiTenancySides.Both, null)
    {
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
