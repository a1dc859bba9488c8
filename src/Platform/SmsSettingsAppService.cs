/*
 * Serves SMS gateway configuration to administrators. GetAsync returns the effective options from
 * SmsSettingsStore with each secret passed through MaskedSecretHelper.MaskSecret. It also reports
 * whether a stored record exists and which provider the resolver currently picks. SaveAsync loads
 * the current effective options and builds new options from the form and those current values,
 * passing each secret field to UnmaskOrKeep with its current value. SendTestAsync sends through
 * the gateway the resolver returns and reports success or the error message in its result instead
 * of throwing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Platform.Messaging.Sms;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;

namespace RenraTia.Platform;

/// <summary>
/// 短信网关设置：读取 / 保存与测试发送。
/// </summary>
[Authorize("RenraTia.SmsSettings")]
public class SmsSettingsAppService : RenraTiaAppService, ISmsSettingsAppService
{
    private readonly SmsSettingsStore _store;
    private readonly ISmsGatewayResolver _resolver;

    public SmsSettingsAppService(SmsSettingsStore store, ISmsGatewayResolver resolver)
    {
        _store = store;
        _resolver = resolver;
    }

    public virtual async Task<SmsSettingsDto> GetAsync()
    {
        // Source is "database" when the store finds a saved record and "configuration" otherwise.
        // The effective options are shown in either case.
        var stored = await _store.FindStoredAsync();
        var effective = await _store.GetEffectiveAsync();
        var resolved = await _resolver.ResolveAsync();

        var dto = ToDto(effective);
        dto.Source = stored != null ? "database" : "configuration";
        // ResolvedProvider is null when the resolver returns no gateway.
        dto.ResolvedProvider = resolved?.ProviderName;
        return dto;
    }

    public virtual async Task SaveAsync(SaveSmsSettingsDto input)
    {
        // The current options are loaded first because the form does not carry everything. Secrets
        // go to UnmaskOrKeep with these values, and the Aliyun and Tencent endpoints are copied
        // from them unchanged.
        var current = await _store.GetEffectiveAsync();
        await _store.SaveAsync(ToOptions(input, current));
    }

    public virtual async Task<SmsTestSendResultDto> SendTestAsync(SmsTestSendDto input)
    {
        // Throws when the phone is null, empty or whitespace. A null input reaches the same check
        // through input?.Phone.
        Volo.Abp.Check.NotNullOrWhiteSpace(input?.Phone, nameof(input.Phone));

        var options = await _store.GetEffectiveAsync();
        var gateway = await _resolver.ResolveAsync();

        // The provider name comes from the gateway if one resolved, otherwise from the configured
        // options, so a failed result still names a provider.
        var result = new SmsTestSendResultDto { Provider = gateway?.ProviderName ?? options.Provider };
        if (gateway == null)
        {
            // With no gateway, the method returns without sending and without setting Success,
            // carrying only the error text.
            result.Error = $"网关不可用：Provider={options.Provider}，必要配置不完整";
            return result;
        }

        try
        {
            // The phone is trimmed. Blank content is replaced by a fixed test message, and other
            // content is trimmed.
            await gateway.SendAsync(options, new SmsSendRequest
            {
                Phone = input.Phone.Trim(),
                Content = string.IsNullOrWhiteSpace(input.Content)
                    ? "RenraTia 测试短信：短信网关配置成功。"
                    : input.Content.Trim()
            });
            result.Success = true;
        }
        catch (Exception ex)
        {
            // Any exception from the send becomes the Error text, so the caller always gets a
            // result object rather than a failed request.
            result.Error = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Masks the API key, the Aliyun key pair and the Tencent secret pair, and shows the rest as
    /// stored. The template list shown is the Aliyun one only.
    /// </summary>
    private static SmsSettingsDto ToDto(SmsOptions options) => new()
    {
        Provider = options.Provider,
        Endpoint = options.Endpoint,
        ApiKey = MaskedSecretHelper.MaskSecret(options.ApiKey),
        Sign = options.Sign,

        CapturedFilePath = options.CapturedFilePath,

        AliyunAccessKeyId = MaskedSecretHelper.MaskSecret(options.Aliyun.AccessKeyId),
        AliyunAccessKeySecret = MaskedSecretHelper.MaskSecret(options.Aliyun.AccessKeySecret),
        AliyunSignName = options.Aliyun.SignName,
        AliyunTemplateCode = options.Aliyun.TemplateCode,
        AliyunTemplateParamName = options.Aliyun.TemplateParamName,
        AliyunRegionId = options.Aliyun.RegionId,

        TencentSecretId = MaskedSecretHelper.MaskSecret(options.Tencent.SecretId),
        TencentSecretKey = MaskedSecretHelper.MaskSecret(options.Tencent.SecretKey),
        TencentSdkAppId = options.Tencent.SdkAppId,
        TencentSignName = options.Tencent.SignName,
        TencentTemplateCode = options.Tencent.TemplateCode,
        TencentRegion = options.Tencent.Region,
        TencentNationCode = options.Tencent.NationCode,

        Templates = options.Aliyun.Templates.Select(t => new SmsTemplateMappingDto { Code = t.Code, TemplateCode = t.TemplateCode }).ToList()
    };

    /// <summary>
    /// Builds a fresh options object, so a field is taken from current only where this code does
    /// so. The submitted template list is copied into both the Aliyun and the Tencent options. The
    /// Aliyun parameter name becomes "content" when it is blank, and the Tencent one is always
    /// "content".
    /// </summary>
    private static SmsOptions ToOptions(SaveSmsSettingsDto dto, SmsOptions current) => new()
    {
        Provider = dto.Provider,
        Endpoint = dto.Endpoint?.Trim(),
        ApiKey = MaskedSecretHelper.UnmaskOrKeep(dto.ApiKey, current.ApiKey),
        Sign = dto.Sign?.Trim(),

        CapturedFilePath = dto.CapturedFilePath,

        Aliyun = new AliyunSmsOptions
        {
            AccessKeyId = MaskedSecretHelper.UnmaskOrKeep(dto.AliyunAccessKeyId, current.Aliyun.AccessKeyId),
            AccessKeySecret = MaskedSecretHelper.UnmaskOrKeep(dto.AliyunAccessKeySecret, current.Aliyun.AccessKeySecret),
            SignName = dto.AliyunSignName?.Trim(),
            TemplateCode = dto.AliyunTemplateCode?.Trim(),
            TemplateParamName = string.IsNullOrWhiteSpace(dto.AliyunTemplateParamName)
                ? "content"
                : dto.AliyunTemplateParamName.Trim(),
            RegionId = dto.AliyunRegionId,
            Endpoint = current.Aliyun.Endpoint,
            Templates = dto.Templates.Select(t => new SmsTemplateMapping { Code = t.Code.Trim(), TemplateCode = t.TemplateCode.Trim() }).ToList()
        },

        Tencent = new TencentSmsOptions
        {
            SecretId = MaskedSecretHelper.UnmaskOrKeep(dto.TencentSecretId, current.Tencent.SecretId),
            SecretKey = MaskedSecretHelper.UnmaskOrKeep(dto.TencentSecretKey, current.Tencent.SecretKey),
            SdkAppId = dto.TencentSdkAppId?.Trim(),
            SignName = dto.TencentSignName?.Trim(),
            TemplateCode = dto.TencentTemplateCode?.Trim(),
            TemplateParamName = "content",
            NationCode = dto.TencentNationCode,
            Region = dto.TencentRegion,
            Endpoint = current.Tencent.Endpoint,
            Templates = dto.Templates.Select(t => new SmsTemplateMapping { Code = t.Code.Trim(), TemplateCode = t.TemplateCode.Trim() }).ToList()
        }
    };
}
