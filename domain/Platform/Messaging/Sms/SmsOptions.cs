/*
 * SMS gateway options (configuration section "Sms", or the record saved from the settings page),
 * the gateway contract with one gateway per provider, and the resolver that picks the configured one.
 */
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Messaging.Sms;

public class SmsOptions
{
    /// <summary>Aliyun, Tencent, Generic (Endpoint + ApiKey) or File (writes to CapturedFilePath).</summary>
    public string Provider { get; set; } = string.Empty;
    public string? Endpoint { get; set; }
    public string? ApiKey { get; set; }
    public string? Sign { get; set; }
    public string? CapturedFilePath { get; set; }
    public AliyunSmsOptions Aliyun { get; set; } = new();
    public TencentSmsOptions Tencent { get; set; } = new();
}

public class AliyunSmsOptions
{
    public string? AccessKeyId { get; set; }
    public string? AccessKeySecret { get; set; }
    public string? SignName { get; set; }
    public string? TemplateCode { get; set; }
    public string? TemplateParamName { get; set; } = "content";
    public string? RegionId { get; set; } = "cn-hangzhou";
    public string? Endpoint { get; set; } = "https://dysmsapi.aliyuncs.com/";
    public List<SmsTemplateMapping> Templates { get; set; } = new();
}

public class TencentSmsOptions
{
    public string? SecretId { get; set; }
    public string? SecretKey { get; set; }
    public string? SdkAppId { get; set; }
    public string? SignName { get; set; }
    public string? TemplateCode { get; set; }
    public string? TemplateParamName { get; set; } = "content";
    public string? NationCode { get; set; } = "86";
    public string? Region { get; set; } = "ap-guangzhou";
    public string? Endpoint { get; set; } = "https://sms.tencentcloudapi.com/";
    public List<SmsTemplateMapping> Templates { get; set; } = new();
}

/// <summary>Maps a message template code to the vendor's approved template.</summary>
public class SmsTemplateMapping
{
    public string Code { get; set; } = null!;
    public string TemplateCode { get; set; } = null!;
}

public class SmsSendRequest
{
    public string Phone { get; set; } = null!;
    public string Content { get; set; } = null!;
    public string? TemplateCode { get; set; }
}

public interface ISmsGateway
{
    string ProviderName { get; }
    bool IsConfigured(SmsOptions options);
    Task SendAsync(SmsOptions options, SmsSendRequest request);
}

public interface ISmsGatewayResolver
{
    /// <summary>The gateway of the effective provider, or null when its required settings are missing.</summary>
    Task<ISmsGateway?> ResolveAsync();
}

public class SmsGatewayResolver : ISmsGatewayResolver, ITransientDependency
{
    private readonly SmsSettingsStore _store;
    private readonly IEnumerable<ISmsGateway> _gateways;

    public SmsGatewayResolver(SmsSettingsStore store, IEnumerable<ISmsGateway> gateways)
    {
        _store = store;
        _gateways = gateways;
    }

    public async Task<ISmsGateway?> ResolveAsync()
    {
        var options = await _store.GetEffectiveAsync();
        var gateway = _gateways.FirstOrDefault(g => string.Equals(g.ProviderName, options.Provider?.Trim(), StringComparison.OrdinalIgnoreCase));
        return gateway != null && gateway.IsConfigured(options) ? gateway : null;
    }
}
