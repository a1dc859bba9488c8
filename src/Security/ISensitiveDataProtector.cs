/*
 * Declares asynchronous masking of nullable strings for output, decided by the caller's
 * permission, with a method per kind of data and a generic fallback.
 */
using System.Threading.Tasks;

namespace RenraTia.Security;

/// <summary>
/// 敏感数据在出参时按调用方权限脱敏。
/// </summary>
public interface ISensitiveDataProtector
{
    /// <summary>当前调用方是否可以看到明文。</summary>
    Task<bool> CanViewPlainAsync();

    Task<string?> PhoneAsync(string? value);
    Task<string?> EmailAsync(string? value);
    Task<string?> NameAsync(string? value);
    Task<string?> IdCardAsync(string? value);

    /// <summary>
    /// 兜底遮罩。手机/邮箱/身份证等场景仍推荐用上面的专用方法。
    /// </summary>
    Task<string?> AutoAsync(string? value);
}
