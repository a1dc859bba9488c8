/*
 * Read-only audit trail queries for administrators who hold the RenraTia.AuditLogs permission. The
 * list method adds optional filters to one queryable, counts the filtered rows before paging, and
 * maps each entry on the page to a summary with shortened exception text. The detail method loads
 * one log, then fetches its actions, entity changes and property changes in three separate
 * queries. It joins property changes to their entity change in memory by EntityChangeId. Both
 * methods use Truncate, so the summary exception text is capped at 300 characters in either view.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.AuditLogging;

namespace RenraTia.Platform;

[Authorize("RenraTia.AuditLogs")]
public class AuditLogsAppService : RenraTiaAppService, IAuditLogsAppService
{
    private readonly IRepository<AuditLog, Guid> _auditLogRepository;

    public AuditLogsAppService(IRepository<AuditLog, Guid> auditLogRepository)
    {
        _auditLogRepository = auditLogRepository;
    }

    public virtual async Task<PagedResultDto<AuditLogDto>> GetListAsync(GetAuditLogsInput input)
    {
        var query = await _auditLogRepository.GetQueryableAsync();

        // Free text matches as a substring of the URL, user name or HTTP method. Null columns are
        // excluded before Contains is applied, and a whitespace-only filter adds no text
        // condition.
        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var f = input.FilterText;
            query = query.Where(x => 
                (x.Url != null && x.Url.Contains(f)) || 
                (x.UserName != null && x.UserName.Contains(f)) ||
                (x.HttpMethod != null && x.HttpMethod.Contains(f))
            );
        }

        // A null HasException adds no condition. True keeps logs whose Exceptions is neither null
        // nor empty; false keeps the rest.
        if (input.HasException.HasValue)
        {
            if (input.HasException.Value)
                query = query.Where(x => x.Exceptions != null && x.Exceptions != "");
            else
                query = query.Where(x => x.Exceptions == null || x.Exceptions == "");
        }

        // CorrelationId must match exactly, unlike the substring match used for the free text.
        if (!input.CorrelationId.IsNullOrWhiteSpace())
        {
            var c = input.CorrelationId;
            query = query.Where(x => x.CorrelationId == c);
        }

        // Both time bounds are inclusive, and either one may be given alone.
        if (input.StartTime.HasValue)
        {
            query = query.Where(x => x.ExecutionTime >= input.StartTime.Value);
        }

        if (input.EndTime.HasValue)
        {
            query = query.Where(x => x.ExecutionTime <= input.EndTime.Value);
        }

        // The count runs on the filtered but unpaged query, so TotalCount reports all matches
        // while Items holds only one page.
        var totalCount = await AsyncExecuter.CountAsync(query).ConfigureAwait(false);
        
        // Results are newest first. For example, SkipCount 20 with MaxResultCount 10 returns the
        // 21st to 30th newest matching logs.
        var items = await AsyncExecuter.ToListAsync(
            query.OrderByDescending(x => x.ExecutionTime)
                 .Skip(input.SkipCount)
                 .Take(input.MaxResultCount)
        ).ConfigureAwait(false);

        var dtos = items.Select(x => new AuditLogDto
        {
            Id = x.Id,
            ExecutionTime = x.ExecutionTime,
            UserName = x.UserName,
            HttpMethod = x.HttpMethod,
            Url = x.Url,
            HttpStatusCode = x.HttpStatusCode,
            ExecutionDuration = x.ExecutionDuration,
            ClientIpAddress = x.ClientIpAddress,
            ApplicationName = x.ApplicationName,
            HasException = !x.Exceptions.IsNullOrWhiteSpace(),
            ExceptionMessage = Truncate(x.Exceptions, 300),
            CorrelationId = x.CorrelationId
        }).ToList();

        return new PagedResultDto<AuditLogDto>(totalCount, dtos);
    }

    public virtual async Task<AuditLogDetailDto> GetAsync(Guid id)
    {
        var queryable = await _auditLogRepository.GetQueryableAsync();
        var item = await AsyncExecuter.FirstOrDefaultAsync(queryable.Where(a => a.Id == id)).ConfigureAwait(false);

        // A missing id raises EntityNotFoundException rather than returning null.
        if (item == null)
        {
            throw new Volo.Abp.Domain.Entities.EntityNotFoundException(typeof(AuditLog), id);
        }

        // Actions, entity changes and their property changes are each read by a separate query
        // filtered on the same log id, not through the loaded item's navigation collections.
        var actions = await AsyncExecuter.ToListAsync(queryable.Where(a => a.Id == id).SelectMany(a => a.Actions)).ConfigureAwait(false);
        var changes = await AsyncExecuter.ToListAsync(queryable.Where(a => a.Id == id).SelectMany(a => a.EntityChanges)).ConfigureAwait(false);
        var propertyChanges = await AsyncExecuter.ToListAsync(queryable.Where(a => a.Id == id).SelectMany(a => a.EntityChanges).SelectMany(c => c.PropertyChanges)).ConfigureAwait(false);

        // The detail keeps the full Exceptions text alongside the 300-character ExceptionMessage.
        // Actions are ordered by ExecutionTime and entity changes by ChangeTime, oldest first.
        // Each change gets only the property changes whose EntityChangeId equals its Id.
        var dto = new AuditLogDetailDto
        {
            Id = item.Id,
            ExecutionTime = item.ExecutionTime,
            UserName = item.UserName,
            HttpMethod = item.HttpMethod,
            Url = item.Url,
            HttpStatusCode = item.HttpStatusCode,
            ExecutionDuration = item.ExecutionDuration,
            ClientIpAddress = item.ClientIpAddress,
            ApplicationName = item.ApplicationName,
            HasException = !item.Exceptions.IsNullOrWhiteSpace(),
            ExceptionMessage = Truncate(item.Exceptions, 300),
            Exceptions = item.Exceptions,
            CorrelationId = item.CorrelationId,
            ClientId = item.ClientId,
            BrowserInfo = item.BrowserInfo,
            Actions = actions.OrderBy(a => a.ExecutionTime).Select(a => new AuditLogActionDto
            {
                Id = a.Id,
                ServiceName = a.ServiceName,
                MethodName = a.MethodName,
                Parameters = a.Parameters,
                ExecutionTime = a.ExecutionTime,
                ExecutionDuration = a.ExecutionDuration
            }).ToList(),
            EntityChanges = changes.OrderBy(c => c.ChangeTime).Select(c => new EntityChangeDto
            {
                Id = c.Id,
                ChangeTime = c.ChangeTime,
                ChangeType = c.ChangeType.ToString(),
                EntityTypeFullName = c.EntityTypeFullName,
                EntityId = c.EntityId,
                PropertyChanges = propertyChanges.Where(p => p.EntityChangeId == c.Id).Select(p => new EntityPropertyChangeDto
                {
                    Id = p.Id,
                    PropertyName = p.PropertyName,
                    PropertyTypeFullName = p.PropertyTypeFullName,
                    OriginalValue = p.OriginalValue,
                    NewValue = p.NewValue
                }).ToList()
            }).ToList()
        };

        return dto;
    }

    /// <summary>
    /// Returns null for null, empty or whitespace-only input, and otherwise the first maxLength
    /// characters. For example, a 450-character stack trace with maxLength 300 becomes its first
    /// 300 characters, while a 120-character one is returned unchanged.
    /// </summary>
    private static string? Truncate(string? value, int maxLength)
    {
        if (value.IsNullOrWhiteSpace()) return null;
        return value.Length <= maxLength ? value : value.Substring(0, maxLength);
    }
}
