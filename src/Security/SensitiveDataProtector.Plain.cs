/*
 * The other half of SensitiveDataProtector: whether the caller sees personal data unmasked. It is
 * so when data masking is switched off, or when the caller holds RenraTia.SensitiveData.ViewPlain;
 * the answer is kept for the instance's life.
 */
using System.Threading.Tasks;
using RenraTia.Permissions;
using RenraTia.Platform;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Settings;

namespace RenraTia.Security;

public partial class SensitiveDataProtector
{
    /// <inheritdoc />
    public async Task<bool> CanViewPlainAsync()
    {
        return _canViewPlain ??= !await _settingProvider.IsTrueAsync(SecuritySettingDefinitionProvider.DataMaskingEnabled)
                                 || await _authorizationService.IsGrantedAsync(RenraTiaPermissions.SensitiveData.ViewPlain);
    }
}
