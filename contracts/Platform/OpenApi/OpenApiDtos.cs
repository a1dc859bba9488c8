/*
 * DTOs and app service interfaces of the open API pages: client keys and their call log.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Platform.OpenApi;

/// <summary>
/// Paging comes from PagedResultRequestDto. FilterText and IsActive are optional filters.
/// </summary>
public class GetApiClientsInput : PagedResultRequestDto
{
    public string? FilterText { get; set; }
    public bool? IsActive { get; set; }
}

/// <summary>
/// CreateAsync and UpdateAsync share this DTO. Name is required, non-empty and at most 128
/// characters. AllowedIps and Scopes are single free strings. IsActive starts true, so a body that
/// leaves it out binds as active.
/// </summary>
public class CreateUpdateApiClientDto
{
    [Required]
    [StringLength(128)]
    public string Name { get; set; } = null!;

    public Guid BoundUserId { get; set; }
    public string? Description { get; set; }
    public string? AllowedIps { get; set; }
    public string? Scopes { get; set; }
    public DateTime? ExpireTime { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// This type has no secret field. The secret reaches a client only inside ApiClientSecretDto, which
/// CreateAsync and ResetSecretAsync return; UpdateAsync returns this type instead.
/// </summary>
public class ApiClientDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public string KeyId { get; set; } = null!;
    public Guid BoundUserId { get; set; }
    public string? BoundUserName { get; set; }
    public string? Description { get; set; }
    public string? AllowedIps { get; set; }
    public string? Scopes { get; set; }
    public DateTime? ExpireTime { get; set; }
    public bool IsActive { get; set; }
    public DateTime? LastUsedTime { get; set; }
    public long CallCount { get; set; }
    public DateTime CreationTime { get; set; }
    public bool IsExpired { get; set; }
}

/// <summary>The key of a new or reset client, shown only once.</summary>
public class ApiClientSecretDto
{
    public Guid Id { get; set; }
    public string KeyId { get; set; } = null!;
    /// <summary>
    /// KeyId and Secret are the two halves of ApiKey. KeyId "k1" with Secret "s1" gives the ApiKey
    /// "k1.s1".
    /// </summary>
    public string Secret { get; set; } = null!;
    /// <summary>"keyId.secret", sent in the X-Api-Key header.</summary>
    public string ApiKey { get; set; } = null!;
}

public class UserLookupDto
{
    public Guid Id { get; set; }
    public string UserName { get; set; } = null!;
    public string? DisplayName { get; set; }
}

public interface IApiClientsAppService : IApplicationService
{
    Task<PagedResultDto<ApiClientDto>> GetListAsync(GetApiClientsInput input);
    Task<ApiClientDto> GetAsync(Guid id);
    Task<ApiClientSecretDto> CreateAsync(CreateUpdateApiClientDto input);
    Task<ApiClientDto> UpdateAsync(Guid id, CreateUpdateApiClientDto input);
    Task<ApiClientSecretDto> ResetSecretAsync(Guid id);
    Task DeleteAsync(Guid id);
    Task<List<UserLookupDto>> GetUsersAsync();
}

/// <summary>
/// Three optional filters sit on top of ABP paging. Success is nullable, so leaving it out is
/// different from sending false.
/// </summary>
public class GetApiCallLogsInput : PagedResultRequestDto
{
    public string? FilterText { get; set; }
    public string? KeyId { get; set; }
    public bool? Success { get; set; }
}

/// <summary>
/// StatusCode is an int and DurationMs a long. ClientName, IpAddress and FailReason are nullable.
/// </summary>
public class ApiCallLogDto
{
    public Guid Id { get; set; }
    public string KeyId { get; set; } = null!;
    public string? ClientName { get; set; }
    public string Method { get; set; } = null!;
    public string Path { get; set; } = null!;
    public int StatusCode { get; set; }
    public long DurationMs { get; set; }
    public string? IpAddress { get; set; }
    public bool Success { get; set; }
    public string? FailReason { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// This service is read-only: its only operation is a paged listing.
/// </summary>
public interface IApiCallLogsAppService : IApplicationService
{
    Task<PagedResultDto<ApiCallLogDto>> GetListAsync(GetApiCallLogsInput input);
}
