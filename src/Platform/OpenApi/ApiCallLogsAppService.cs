/*
 * Pages read-only over API call log records. Optional filters narrow the query, the total is
 * counted on the filtered query before paging, and the page is taken newest first and copied field
 * by field into DTOs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Platform.OpenApi;

/// <summary>
/// API 开放调用日志服务（只读，写入由开放网关完成）。
/// </summary>
[Authorize("RenraTia.ApiCallLogs")]
public class ApiCallLogsAppService : RenraTiaAppService, IApiCallLogsAppService
{
    private readonly IRepository<ApiCallLog, Guid> _logRepository;

    public ApiCallLogsAppService(IRepository<ApiCallLog, Guid> logRepository)
    {
        _logRepository = logRepository;
    }

    public virtual async Task<Volo.Abp.Application.Dtos.PagedResultDto<ApiCallLogDto>> GetListAsync(GetApiCallLogsInput input)
    {
        var query = await _logRepository.GetQueryableAsync();
        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var filter = input.FilterText;
            // Matches a substring of the path, or of the client name when one is recorded; a row
            // with a null client name can still match by its path.
            query = query.Where(x => x.Path.Contains(filter) || (x.ClientName != null && x.ClientName.Contains(filter)));
        }

        if (!input.KeyId.IsNullOrWhiteSpace())
        {
            var keyId = input.KeyId;
            query = query.Where(x => x.KeyId == keyId);
        }

        if (input.Success.HasValue)
        {
            query = query.Where(x => x.Success == input.Success.Value);
        }

        // Counting before Skip and Take makes totalCount the full filtered size, so SkipCount and
        // MaxResultCount page through exactly that many rows.
        var totalCount = await AsyncExecuter.CountAsync(query);
        var items = await AsyncExecuter.ToListAsync(query.OrderByDescending(x => x.CreationTime).Skip(input.SkipCount).Take(input.MaxResultCount));

        return new Volo.Abp.Application.Dtos.PagedResultDto<ApiCallLogDto>(totalCount, items.Select(x => new ApiCallLogDto
        {
            Id = x.Id,
            KeyId = x.KeyId,
            ClientName = x.ClientName,
            Method = x.Method,
            Path = x.Path,
            StatusCode = x.StatusCode,
            DurationMs = x.DurationMs,
            IpAddress = x.IpAddress,
            Success = x.Success,
            FailReason = x.FailReason,
            CreationTime = x.CreationTime
        }).ToList());
    }
}
