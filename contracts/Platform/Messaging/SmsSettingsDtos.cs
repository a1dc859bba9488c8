/*
 * DTOs and the app service interface of the SMS gateway settings page.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Services;

namespace RenraTia.Platform;

/// <summary>
/// The write model holds the fields of every provider at once: generic Endpoint, ApiKey, Sign and
/// CapturedFilePath, then one Aliyun group and one Tencent group. Only Provider is Required.
/// </summary>
public class SaveSmsSettingsDto
{
    [Required]
    public string Provider { get; set; } = null!;
    public string? Endpoint { get; set; }
    public string? ApiKey { get; set; }
    public string? Sign { get; set; }
    public string? CapturedFilePath { get; set; }

    public string? AliyunAccessKeyId { get; set; }
    public string? AliyunAccessKeySecret { get; set; }
    public string? AliyunSignName { get; set; }
    public string? AliyunTemplateCode { get; set; }
    public string? AliyunTemplateParamName { get; set; }
    public string? AliyunRegionId { get; set; }

    public string? TencentSecretId { get; set; }
    public string? TencentSecretKey { get; set; }
    public string? TencentSdkAppId { get; set; }
    public string? TencentSignName { get; set; }
    public string? TencentTemplateCode { get; set; }
    public string? TencentRegion { get; set; }
    public string? TencentNationCode { get; set; }

    /// <summary>
    /// Templates starts as an empty list. Each mapping requires both Code and TemplateCode.
    /// </summary>
    public List<SmsTemplateMappingDto> Templates { get; set; } = new();
}

/// <summary>
/// The read model extends the write model, so it carries every field of it plus Source and
/// ResolvedProvider.
/// </summary>
public class SmsSettingsDto : SaveSmsSettingsDto
{
    /// <summary>"database" when a saved record is in effect, otherwise "configuration".</summary>
    public string Source { get; set; } = null!;
    public string? ResolvedProvider { get; set; }
}

public class SmsTemplateMappingDto
{
    [Required]
    public string Code { get; set; } = null!;
    [Required]
    public string TemplateCode { get; set; } = null!;
}

/// <summary>
/// Phone is Required; Content is optional.
/// </summary>
public class SmsTestSendDto
{
    [Required]
    public string Phone { get; set; } = null!;
    public string? Content { get; set; }
}

public class SmsTestSendResultDto
{
    public string? Provider { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
}

public interface ISmsSettingsAppService : IApplicationService
{
    Task<SmsSettingsDto> GetAsync();
    Task SaveAsync(SaveSmsSettingsDto input);
    /// <summary>
    /// Returns the provider that was used, Success, and a nullable Error.
    /// </summary>
    Task<SmsTestSendResultDto> SendTestAsync(SmsTestSendDto input);
}
