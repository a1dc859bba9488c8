/*
 * DTOs and app service interfaces of the security settings page and of the online users page.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Platform
{
    /// <summary>
    /// Read by GetPasswordPolicyAsync and written by SetPasswordPolicyAsync. ChangePeriodDays is a
    /// plain int with no range attribute.
    /// </summary>
    public class PasswordPolicyDto
    {
        public bool ForcePeriodicChange { get; set; }
        public int ChangePeriodDays { get; set; }
        public bool ForceChangeOnFirstLogin { get; set; }
    }

    /// <summary>
    /// Each setting has a Get and Set pair. The captcha mode and the two-factor policy travel as
    /// bare ints, so these signatures put no limit on the values a client may send.
    /// </summary>
    public interface ISecuritySettingsAppService : IApplicationService
    {
        Task<int> GetLoginCaptchaModeAsync();
        Task SetLoginCaptchaModeAsync(int mode);
        Task<PasswordPolicyDto> GetPasswordPolicyAsync();
        Task SetPasswordPolicyAsync(PasswordPolicyDto input);
        Task<int> GetTwoFactorPolicyAsync();
        Task SetTwoFactorPolicyAsync(int policy);
    }
}

namespace RenraTia.Platform.Security
{
    /// <summary>
    /// Filter of GetListAsync, paged through PagedResultRequestDto. FilterText and ClientId are
    /// nullable, so either can be left unset.
    /// </summary>
    public class GetOnlineUsersInput : PagedResultRequestDto
    {
        public string? FilterText { get; set; }
        public string? ClientId { get; set; }
    }

    /// <summary>
    /// Id is a Guid and SessionId is a string; ForceLogoutAsync takes a Guid.
    /// </summary>
    public class OnlineUserDto
    {
        public Guid Id { get; set; }
        public string SessionId { get; set; } = null!;
        public Guid UserId { get; set; }
        public string? UserName { get; set; }
        public string? ClientId { get; set; }
        public string Device { get; set; } = null!;
        public string? DeviceInfo { get; set; }
        /// <summary>
        /// All of a session's addresses travel in this one nullable string, not in a list.
        /// </summary>
        public string? IpAddresses { get; set; }
    }

    public interface IOnlineUsersAppService : IApplicationService
    {
        Task<PagedResultDto<OnlineUserDto>> GetListAsync(GetOnlineUsersInput input);
        Task<ListResultDto<string>> GetClientsAsync();
        Task ForceLogoutAsync(Guid id);
    }
}
