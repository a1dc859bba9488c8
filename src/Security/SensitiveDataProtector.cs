/*
 * Returns personal data either unchanged or masked, deciding on each call through
 * CanViewPlainAsync. Each method pairs that check with the matching SensitiveDataMasker routine
 * for phone, email, name, ID card or automatic detection.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using RenraTia.Permissions;
using RenraTia.Platform;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Settings;

namespace RenraTia.Security;

/// <summary>数据安全策略（<see cref="ISensitiveDataProtector"/> 实现）。</summary>
/// <remarks>
/// 脱敏开关随请求缓存（每请求评估一次：开关 × 权限）。
/// </remarks>
public partial class SensitiveDataProtector : ISensitiveDataProtector, ITransientDependency
{
    private readonly IAuthorizationService _authorizationService;
    private readonly ISettingProvider _settingProvider;
    private bool? _canViewPlain;

    /// <summary>
    /// The class is registered as transient, so each resolution gets a new instance, and anything
    /// stored in its fields lasts only as long as that instance.
    /// </summary>
    public SensitiveDataProtector(
        IAuthorizationService authorizationService,
        ISettingProvider settingProvider)
    {
        _authorizationService = authorizationService;
        _settingProvider = settingProvider;
    }

    /// <inheritdoc />
    public async Task<string?> PhoneAsync(string value)
        => await CanViewPlainAsync() ? value : SensitiveDataMasker.Phone(value);

    /// <inheritdoc />
    public async Task<string?> EmailAsync(string value)
        => await CanViewPlainAsync() ? value : SensitiveDataMasker.Email(value);

    /// <inheritdoc />
    public async Task<string?> NameAsync(string value)
        => await CanViewPlainAsync() ? value : SensitiveDataMasker.Name(value);

    /// <inheritdoc />
    public async Task<string?> IdCardAsync(string value)
        => await CanViewPlainAsync() ? value : SensitiveDataMasker.IdCard(value);

    /// <inheritdoc />
    public async Task<string?> AutoAsync(string value)
        => await CanViewPlainAsync() ? value : SensitiveDataMasker.Auto(value);
}
