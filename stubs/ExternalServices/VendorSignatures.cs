/*
 * The request signatures the stand-in checks: Aliyun RPC (HMAC-SHA1 over the sorted, percent-encoded
 * query) and Tencent Cloud TC3-HMAC-SHA256 (over the canonical request with content-type and host).
 */
using System.Security.Cryptography;
using System.Text;

namespace ExternalServices;

/// <summary>
/// Computes the Aliyun RPC and Tencent TC3 signatures; the Tencent scope is fixed to the sms
/// service, whereas Tencent Cloud scopes each signature by its service.
/// </summary>
public static class VendorSignatures
{
    public static string Aliyun(Dictionary<string, string> query, string secret)
    {
        var canonical = string.Join("&", query.Where(p => p.Key != "Signature").OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        var stringToSign = "GET&%2F&" + Uri.EscapeDataString(canonical);
        return Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(secret + "&"), Encoding.UTF8.GetBytes(stringToSign)));
    }

    public static string Tencent(string secretKey, string contentType, string host, string body, long timestamp)
    {
        var date = DateTimeOffset.FromUnixTimeSeconds(timestamp).ToString("yyyy-MM-dd");
        var canonicalRequest = $"POST\n/\n\ncontent-type:{contentType}\nhost:{host}\n\ncontent-type;host\n{Sha256Hex(body)}";
        var stringToSign = $"TC3-HMAC-SHA256\n{timestamp}\n{date}/sms/tc3_request\n{Sha256Hex(canonicalRequest)}";
        var key = Hmac(Hmac(Hmac(Encoding.UTF8.GetBytes("TC3" + secretKey), date), "sms"), "tc3_request");
        return Convert.ToHexStringLower(Hmac(key, stringToSign));
    }

    private static byte[] Hmac(byte[] key, string data) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data));

    private static string Sha256Hex(string data) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(data)));
}
