/*
 * One gateway per SMS provider: Aliyun (SendSms, RPC signature HMAC-SHA1), Tencent Cloud (SendSms
 * 2021-01-11, TC3-HMAC-SHA256), a generic HTTP endpoint with an API key, and a file capture that
 * appends each message to CapturedFilePath (for trials without a vendor).
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Messaging.Sms;

/// <summary>
/// Sends one SMS through a vendor API, or writes it to a file. SmsGatewayResolver picks the gateway
/// whose ProviderName matches the configured provider and checks IsConfigured. SendAsync then
/// builds the vendor request from SmsOptions and throws AbpException when the vendor reports
/// failure. The base class shares one HTTP client plus helpers for required settings, template
/// mapping and JSON replies.
/// </summary>
public abstract class SmsGatewayBase : ISmsGateway, ITransientDependency
{
    /// <summary>
    /// Static, so every gateway shares one client and its 15-second timeout.
    /// </summary>
    protected static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public abstract string ProviderName { get; }
    public abstract bool IsConfigured(SmsOptions options);
    public abstract Task SendAsync(SmsOptions options, SmsSendRequest request);

    /// <summary>
    /// True only when every value is non-blank.
    /// </summary>
    protected static bool AllSet(params string?[] values) => values.All(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>The vendor template mapped to the message template, else the default one.</summary>
    protected static string? PickTemplate(List<SmsTemplateMapping> templates, string? templateCode, string? fallback)
        => templates.FirstOrDefault(t => t.Code == templateCode)?.TemplateCode ?? fallback;

    protected static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        try
        {
            // Clone detaches the element from the parsed document so it stays usable after return.
            // A non-JSON body becomes an AbpException carrying the status and raw text.
            return JsonDocument.Parse(text).RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new AbpException($"短信网关返回 HTTP {(int)response.StatusCode}：{text}");
        }
    }
}

[ExposeServices(typeof(ISmsGateway))]
public class AliyunSmsGateway : SmsGatewayBase
{
    public override string ProviderName => "Aliyun";

    public override bool IsConfigured(SmsOptions options)
        => AllSet(options.Aliyun.AccessKeyId, options.Aliyun.AccessKeySecret, options.Aliyun.SignName, options.Aliyun.TemplateCode, options.Aliyun.Endpoint);

    public override async Task SendAsync(SmsOptions options, SmsSendRequest request)
    {
        var o = options.Aliyun;
        // Sorted by ordinal key, the order the RPC signature needs. TemplateCode comes from the
        // mapping for the message template, else the default. TemplateParam holds the whole
        // rendered content under one name, content by default.
        var parameters = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["AccessKeyId"] = o.AccessKeyId!,
            ["Action"] = "SendSms",
            ["Format"] = "JSON",
            ["PhoneNumbers"] = request.Phone,
            ["RegionId"] = o.RegionId ?? "cn-hangzhou",
            ["SignName"] = o.SignName!,
            ["SignatureMethod"] = "HMAC-SHA1",
            ["SignatureNonce"] = Guid.NewGuid().ToString("N"),
            ["SignatureVersion"] = "1.0",
            ["TemplateCode"] = PickTemplate(o.Templates, request.TemplateCode, o.TemplateCode)!,
            ["TemplateParam"] = JsonSerializer.Serialize(new Dictionary<string, string> { [o.TemplateParamName ?? "content"] = request.Content }),
            ["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["Version"] = "2017-05-25"
        };
        // Keys and values are percent-encoded with RFC 3986 rules before joining.
        var query = string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        // The signing key is the secret plus an ampersand. The string to sign is the method, the
        // encoded path and the encoded query joined by ampersands.
        using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(o.AccessKeySecret + "&"));
        var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("GET&%2F&" + Uri.EscapeDataString(query))));

        // The signature goes in front of the same query that was signed.
        using var response = await Http.GetAsync(o.Endpoint!.TrimEnd('/') + "/?Signature=" + Uri.EscapeDataString(signature) + "&" + query);
        var body = await ReadJsonAsync(response);
        var code = body.TryGetProperty("Code", out var c) ? c.GetString() : null;
        // Only Code OK is success; a reply without Code also fails.
        if (code != "OK")
        {
            throw new AbpException($"阿里云短信发送失败：{code} {(body.TryGetProperty("Message", out var m) ? m.GetString() : null)}");
        }
    }
}

[ExposeServices(typeof(ISmsGateway))]
public class TencentSmsGateway : SmsGatewayBase
{
    public override string ProviderName => "Tencent";

    public override bool IsConfigured(SmsOptions options)
        => AllSet(options.Tencent.SecretId, options.Tencent.SecretKey, options.Tencent.SdkAppId, options.Tencent.SignName,
            options.Tencent.TemplateCode, options.Tencent.Endpoint);

    public override async Task SendAsync(SmsOptions options, SmsSendRequest request)
    {
        var o = options.Tencent;
        var endpoint = new Uri(o.Endpoint!);
        // Numbers without a leading plus get the nation code; for example, 13800000000 with the
        // default 86 becomes +8613800000000.
        var phone = request.Phone.StartsWith('+') ? request.Phone : "+" + (o.NationCode ?? "86") + request.Phone;
        // Serialized once, so the body sent is byte for byte the one whose hash is signed.
        var payload = JsonSerializer.Serialize(new
        {
            PhoneNumberSet = new[] { phone },
            SmsSdkAppId = o.SdkAppId,
            SignName = o.SignName,
            TemplateId = PickTemplate(o.Templates, request.TemplateCode, o.TemplateCode),
            TemplateParamSet = new[] { request.Content }
        });
        // One timestamp feeds both the X-TC-Timestamp header and the signature's date scope, so
        // the two cannot disagree.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };
        message.Headers.TryAddWithoutValidation("Authorization", Tc3Authorization(o.SecretId!, o.SecretKey!, endpoint.Authority, payload, timestamp));
        message.Headers.Add("X-TC-Action", "SendSms");
        message.Headers.Add("X-TC-Version", "2021-01-11");
        message.Headers.Add("X-TC-Timestamp", timestamp.ToString());
        message.Headers.Add("X-TC-Region", o.Region ?? "ap-guangzhou");
        using var response = await Http.SendAsync(message);
        // Every reply sits under Response; an Error object there means the request itself was
        // rejected.
        var body = (await ReadJsonAsync(response)).GetProperty("Response");

        if (body.TryGetProperty("Error", out var error))
        {
            throw new AbpException($"腾讯云短信发送失败：{error.GetProperty("Code").GetString()} {error.GetProperty("Message").GetString()}");
        }
        // Only one number is sent, so the first status entry is its result. Its success code is
        // Ok, not Aliyun's OK.
        var status = body.GetProperty("SendStatusSet")[0];
        if (status.GetProperty("Code").GetString() != "Ok")
        {
            throw new AbpException($"腾讯云短信发送失败：{status.GetProperty("Code").GetString()} {status.GetProperty("Message").GetString()}");
        }
    }

    private static string Tc3Authorization(string secretId, string secretKey, string host, string payload, long timestamp)
    {
        var date = DateTimeOffset.FromUnixTimeSeconds(timestamp).ToString("yyyy-MM-dd");
        // The canonical request lists the method, the path, an empty query, the content-type and
        // host headers, the signed header names and the payload hash. Its content-type must equal
        // what StringContent sends for UTF-8 JSON.
        var canonicalRequest = $"POST\n/\n\ncontent-type:application/json; charset=utf-8\nhost:{host}\n\ncontent-type;host\n{Sha256Hex(payload)}";
        var scope = $"{date}/sms/tc3_request";
        var stringToSign = $"TC3-HMAC-SHA256\n{timestamp}\n{scope}\n{Sha256Hex(canonicalRequest)}";
        // The key is derived by chaining HMAC-SHA256 over the UTC date, the service sms and
        // tc3_request, starting from TC3 plus the secret.
        var key = Hmac(Hmac(Hmac(Encoding.UTF8.GetBytes("TC3" + secretKey), date), "sms"), "tc3_request");
        var signature = Convert.ToHexStringLower(Hmac(key, stringToSign));
        return $"TC3-HMAC-SHA256 Credential={secretId}/{scope}, SignedHeaders=content-type;host, Signature={signature}";
    }

    private static byte[] Hmac(byte[] key, string data) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data));

    private static string Sha256Hex(string data) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(data)));
}

[ExposeServices(typeof(ISmsGateway))]
public class GenericSmsGateway : SmsGatewayBase
{
    public override string ProviderName => "Generic";

    public override bool IsConfigured(SmsOptions options) => AllSet(options.Endpoint, options.ApiKey);

    public override async Task SendAsync(SmsOptions options, SmsSendRequest request)
    {
        // Posts phone, content and sign as JSON with the key in X-Api-Key. Any 2xx status counts
        // as sent, and the body is not read.
        using var message = new HttpRequestMessage(HttpMethod.Post, options.Endpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(new { phone = request.Phone, content = request.Content, sign = options.Sign }),
                Encoding.UTF8, "application/json")
        };
        message.Headers.Add("X-Api-Key", options.ApiKey);
        using var response = await Http.SendAsync(message);
        if (!response.IsSuccessStatusCode)
        {
            throw new AbpException($"短信网关返回 HTTP {(int)response.StatusCode}：{await response.Content.ReadAsStringAsync()}");
        }
    }
}

[ExposeServices(typeof(ISmsGateway))]
public class FileCaptureSmsGateway : SmsGatewayBase
{
    private static readonly SemaphoreSlim FileLock = new(1, 1);

    public override string ProviderName => "File";

    public override bool IsConfigured(SmsOptions options) => AllSet(options.CapturedFilePath);

    public override async Task SendAsync(SmsOptions options, SmsSendRequest request)
    {
        // Relative paths resolve against the process's current directory, and the folder is
        // created when missing.
        var path = Path.GetFullPath(options.CapturedFilePath!);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Relaxed escaping keeps non-ASCII content readable; each message becomes one JSON line
        // stamped with local time.
        var line = JsonSerializer.Serialize(new { time = DateTime.Now, phone = request.Phone, sign = options.Sign, content = request.Content },
            new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        // The semaphore is static, so appends from every instance in this process run one at a
        // time and lines do not interleave.
        await FileLock.WaitAsync();
        try
        {
            await File.AppendAllTextAsync(path, line + Environment.NewLine);
        }
        finally
        {
            FileLock.Release();
        }
    }
}
