/*
 * Pages ABP identity security log records for administrators, narrowing them by free text, by
 * outcome and by a creation-time window, then counting them and taking one page, newest first. The
 * total is counted on the filtered query before ordering and paging, so it covers every match and
 * not just the returned page. Each record is copied into a DTO, with the browser info cut to a
 * fixed length.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Identity;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Platform;

[Authorize("RenraTia.SecurityLogs")]
public class SecurityLogsAppService : RenraTiaAppService, ISecurityLogsAppService
{
    private readonly IRepository<IdentitySecurityLog, Guid> _securityLogRepository;

    public SecurityLogsAppService(
        IRepository<IdentitySecurityLog, Guid> securityLogRepository)
    {
        _securityLogRepository = securityLogRepository;
    }

    public virtual async Task<PagedResultDto<SecurityLogDto>> GetListAsync(GetSecurityLogsInput input)
    {
        var query = await _securityLogRepository.GetQueryableAsync();

        // Free text matches if it appears in any of user name, client IP or action, and null
        // columns never match.
        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var filter = input.FilterText!;
            query = query.Where(x => (x.UserName != null && x.UserName.Contains(filter))
                                  || (x.ClientIpAddress != null && x.ClientIpAddress.Contains(filter))
                                  || (x.Action != null && x.Action.Contains(filter)));
        }

        // Outcome is matched as a substring of Action, so an action containing "Failed" counts as
        // failed. Any other Result value, including null, applies no outcome filter.
        if (input.Result == "Succeeded")
        {
            query = query.Where(x => x.Action != null && x.Action.Contains("Succeeded"));
        }
        else if (input.Result == "Failed")
        {
            query = query.Where(x => x.Action != null && x.Action.Contains("Failed"));
        }

        if (input.StartTime.HasValue)
        {
            // Both time bounds are inclusive, and either may be left out for an open-ended range.
            query = query.Where(x => x.CreationTime >= input.StartTime.Value);
        }

        if (input.EndTime.HasValue)
        {
            query = query.Where(x => x.CreationTime <= input.EndTime.Value);
        }

        // The count runs before OrderBy, Skip and Take, so the total stays the same whichever page
        // is asked for.
        var totalCount = await AsyncExecuter.CountAsync(query);

        var items = await AsyncExecuter.ToListAsync(
            query.OrderByDescending(x => x.CreationTime)
                 .Skip(input.SkipCount)
                 .Take(input.MaxResultCount));

        var dtos = items.Select(x => new SecurityLogDto
        {
            Id = x.Id,
            CreationTime = x.CreationTime,
            Action = x.Action,
            Identity = x.Identity,
            UserName = x.UserName,
            UserId = x.UserId,
            ClientIpAddress = x.ClientIpAddress,
            BrowserInfo = Truncate(x.BrowserInfo, 200),
            ClientId = x.ClientId,
            ApplicationName = x.ApplicationName,
            CorrelationId = x.CorrelationId
        }).ToList();

        return new PagedResultDto<SecurityLogDto>(totalCount, dtos);
    }

    /// <summary>
    /// Returns null for null, empty or whitespace-only input, not the original value. A
    /// 250-character value comes back as its first 200 characters, and one of 200 or fewer is
    /// returned unchanged.
    /// </summary>
    private static string? Truncate(string? value, int maxLength)
    {
        if (value.IsNullOrWhiteSpace())
        {
            return null;
        }

        return value!.Length <= maxLength
            ? value
            : value[..maxLength];
    }
}
