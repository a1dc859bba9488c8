using System.Threading.Tasks;
using Volo.Abp.Identity;

namespace RenraTia.Security;

/// <summary>
/// 双因素认证策略入口。
/// </summary>
public interface ITwoFactorPolicyProvider
{
    /// <summary>当前 OTP 策略。</summary>
    Task<int> GetPolicyAsync();

    /// <summary>判断给定账号是否必须使用双因素认证。</summary>
    Task<bool> IsRequiredForAsync(IdentityUser user);

    /// <summary>OTP 验证码显示的签发者名称。</summary>
    Task<string> GetIssuerAsync();
}
