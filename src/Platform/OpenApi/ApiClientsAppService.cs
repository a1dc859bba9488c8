/*
 * Manages API client keys, each bound to an existing user of the current tenant (or of the host,
 * on the host side). Bound user names are looked up with the multi-tenant filter disabled.
 * Creating a client or resetting its secret returns the plain secret and the combined API key in
 * that one response, and the entity receives only the hash. List and single reads add the bound
 * user's name from one batched lookup and compute the expiry flag against the current clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Platform;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.BlobStoring;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Platform.OpenApi;

/// <summary>
/// OpenAPI 应用服务实现。
/// </summary>
[Authorize("RenraTia.ApiClients")]
public class ApiClientsAppService : RenraTiaAppService, IApiClientsAppService
{
    private readonly IRepository<ApiClient, Guid> _clientRepository;
    private readonly IRepository<IdentityUser, Guid> _userRepository;
    private readonly IDataFilter _dataFilter;
    private readonly IClock _clock;

    public ApiClientsAppService(
        IRepository<ApiClient, Guid> clientRepository,
        IRepository<IdentityUser, Guid> userRepository,
        IDataFilter dataFilter,
        IClock clock)
    {
        _clientRepository = clientRepository;
        _userRepository = userRepository;
        _dataFilter = dataFilter;
        _clock = clock;
    }

    public virtual async Task<Volo.Abp.Application.Dtos.PagedResultDto<ApiClientDto>> GetListAsync(GetApiClientsInput input)
    {
        var query = await _clientRepository.GetQueryableAsync();
        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var filter = input.FilterText;
            query = query.Where(x => x.Name.Contains(filter) || x.KeyId.Contains(filter));
        }

        if (input.IsActive.HasValue)
        {
            query = query.Where(x => x.IsActive == input.IsActive.Value);
        }

        var totalCount = await AsyncExecuter.CountAsync(query);
        var items = await AsyncExecuter.ToListAsync(query.OrderByDescending(x => x.CreationTime).Skip(input.SkipCount).Take(input.MaxResultCount));

        // Bound user ids on the page are de-duplicated and resolved in one query. A client whose
        // bound user cannot be found gets a null BoundUserName.
        var userNames = await GetUserNamesAsync(items.Select(x => x.BoundUserId).Distinct().ToList());

        return new Volo.Abp.Application.Dtos.PagedResultDto<ApiClientDto>(
            totalCount,
            items.Select(x =>
            {
                var dto = ToDto(x);
                dto.BoundUserName = userNames.GetValueOrDefault(x.BoundUserId);
                return dto;
            }).ToList());
    }

    public virtual async Task<ApiClientDto> GetAsync(Guid id)
    {
        var client = await _clientRepository.GetAsync(id);
        var dto = ToDto(client);
        dto.BoundUserName = (await GetUserNamesAsync(new List<Guid> { client.BoundUserId })).GetValueOrDefault(client.BoundUserId);
        return dto;
    }

    [Authorize("RenraTia.ApiClients.Create")]
    public virtual async Task<ApiClientSecretDto> CreateAsync(CreateUpdateApiClientDto input)
    {
        // Runs before key generation, so a missing bound user throws BusinessException
        // RenraTia:OpenApi:BoundUserRequired and nothing is inserted.
        await EnsureUserExistsAsync(input.BoundUserId);

        // Generate yields the key id, the plain secret and its hash. Only the hash goes to the
        // ApiClient constructor; the plain secret leaves this method only in the response.
        var (keyId, secret, hash) = ApiClientSecret.Generate();
        var client = new ApiClient(
            GuidGenerator.Create(),
            input.Name,
            keyId,
            hash,
            input.BoundUserId,
            input.Description,
            input.AllowedIps,
            input.Scopes,
            input.ExpireTime,
            input.IsActive);
        // autoSave saves the insert before the response is built, so a save failure surfaces here
        // instead of after the secret has been handed out.
        await _clientRepository.InsertAsync(client, autoSave: true);

        // ApiKey joins the key id and the secret with a dot; for example, key id k1 and secret s2
        // give k1.s2.
        return new ApiClientSecretDto
        {
            Id = client.Id,
            KeyId = client.KeyId,
            Secret = secret,
            ApiKey = client.KeyId + "." + secret
        };
    }

    [Authorize("RenraTia.ApiClients.Edit")]
    public virtual async Task<ApiClientDto> UpdateAsync(Guid id, CreateUpdateApiClientDto input)
    {
        await EnsureUserExistsAsync(input.BoundUserId);

        var client = await _clientRepository.GetAsync(id);
        // Every editable field is replaced from the input. The key id and the secret hash are not
        // among the arguments.
        client.Update(input.Name, input.BoundUserId, input.Description, input.AllowedIps, input.Scopes, input.ExpireTime, input.IsActive);
        await _clientRepository.UpdateAsync(client, autoSave: true);
        return ToDto(client);
    }

    [Authorize("RenraTia.ApiClients.ResetSecret")]
    public virtual async Task<ApiClientSecretDto> ResetSecretAsync(Guid id)
    {
        var client = await _clientRepository.GetAsync(id);
        // The new secret is hashed together with the existing key id, so callers keep the same key
        // id while ResetSecret replaces the stored hash.
        var secret = ApiClientSecret.GenerateSecret();
        client.ResetSecret(ApiClientSecret.Hash(client.KeyId, secret));
        await _clientRepository.UpdateAsync(client, autoSave: true);

        return new ApiClientSecretDto
        {
            Id = client.Id,
            KeyId = client.KeyId,
            Secret = secret,
            ApiKey = client.KeyId + "." + secret
        };
    }

    [Authorize("RenraTia.ApiClients.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        await _clientRepository.DeleteAsync(id);
    }

    public virtual async Task<List<UserLookupDto>> GetUsersAsync()
    {
        // 绑定目标只能是当前租户（宿主侧为宿主）的用户
        using (_dataFilter.Disable<IMultiTenant>())
        {
            // Loads every user of the current tenant, without paging, sorted by user name; a null
            // UserName is returned as an empty string.
            var users = await _userRepository.GetListAsync(x => x.TenantId == CurrentTenant.Id);
            return users.OrderBy(x => x.UserName).Select(x => new UserLookupDto
            {
                Id = x.Id,
                UserName = x.UserName ?? string.Empty,
                DisplayName = x.Name
            }).ToList();
        }
    }

    private async Task<Dictionary<Guid, string>> GetUserNamesAsync(List<Guid> ids)
    {
        // An empty id list returns an empty map without querying the repository.
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, string>();
        }

        using (_dataFilter.Disable<IMultiTenant>())
        {
            var users = await _userRepository.GetListAsync(x => ids.Contains(x.Id));
            return users.ToDictionary(x => x.Id, x => x.UserName ?? string.Empty);
        }
    }

    private async Task EnsureUserExistsAsync(Guid userId)
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var user = await _userRepository.FindAsync(userId);
            if (user == null || user.TenantId != CurrentTenant.Id)
            {
                throw new BusinessException("RenraTia:OpenApi:BoundUserRequired");
            }
        }
    }

    private ApiClientDto ToDto(ApiClient x)
    {
        // IsExpired is computed at mapping time from IClock.Now, so the flag reflects the moment
        // of the request.
        return new ApiClientDto
        {
            Id = x.Id,
            Name = x.Name,
            KeyId = x.KeyId,
            BoundUserId = x.BoundUserId,
            Description = x.Description,
            AllowedIps = x.AllowedIps,
            Scopes = x.Scopes,
            ExpireTime = x.ExpireTime,
            IsActive = x.IsActive,
            LastUsedTime = x.LastUsedTime,
            CallCount = x.CallCount,
            CreationTime = x.CreationTime,
            IsExpired = x.IsExpired(_clock.Now)
        };
    }
}
