/*
 * DTOs and the app service interface of the global invoice recognition (OCR) settings.
 */
using Volo.Abp.Application.Services;

namespace RenraTia.Platform;

public class InvoiceOcrSettingsDto
{
    /// <summary>pdf-text, gateway or none.</summary>
    public string Engine { get; set; } = null!;
    public int MaxFileSizeMb { get; set; }
    public string? GatewayUrl { get; set; }
    /// <summary>
    /// The read side reports only whether a gateway key is stored, never the key itself.
    /// </summary>
    public bool GatewayApiKeyConfigured { get; set; }
    public int GatewayTimeoutSeconds { get; set; }
}

public class SaveInvoiceOcrSettingsDto
{
    /// <summary>
    /// Engine is nullable here, while the read model declares it non-null.
    /// </summary>
    public string? Engine { get; set; }
    public int MaxFileSizeMb { get; set; }
    public string? GatewayUrl { get; set; }
    /// <summary>Blank keeps the stored key.</summary>
    public string? GatewayApiKey { get; set; }
    public int GatewayTimeoutSeconds { get; set; }
}

/// <summary>
/// Result of ProbeGatewayAsync, which takes no input. Configured and Reachable are separate flags,
/// and DurationMs is an int.
/// </summary>
public class InvoiceOcrProbeResultDto
{
    public bool Configured { get; set; }
    public bool Reachable { get; set; }
    public int DurationMs { get; set; }
    public string Message { get; set; } = null!;
}

public interface IInvoiceOcrSettingsAppService : IApplicationService
{
    Task<InvoiceOcrSettingsDto> GetAsync();
    Task SetAsync(SaveInvoiceOcrSettingsDto input);
    Task<InvoiceOcrProbeResultDto> ProbeGatewayAsync();
}
