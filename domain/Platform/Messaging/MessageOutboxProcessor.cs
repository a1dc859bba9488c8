/*
 * The outbox: resends, across all tenants and in each row's tenant, the deliveries that failed and
 * whose next retry time has come, up to 100 a pass; one instance at a time.
 */
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DistributedLocking;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Platform.Messaging;

/// <summary>
/// Resends pending deliveries for every tenant. A distributed lock keeps one instance working at a
/// time. The due rows are read with the tenant filter off, oldest first. Each row is then delivered
/// through MessageDispatcher.DeliverAsync inside its own tenant and saved at once, and the counts
/// are returned as a MessageOutboxResult.
/// </summary>
public class MessageOutboxProcessor : IMessageOutboxProcessor, ITransientDependency
{
    private readonly IRepository<MessageLog, Guid> _logRepository;
    private readonly MessageDispatcher _dispatcher;
    private readonly IAbpDistributedLock _distributedLock;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IDataFilter _dataFilter;
    private readonly ICurrentTenant _currentTenant;
    private readonly IClock _clock;

    public MessageOutboxProcessor(IRepository<MessageLog, Guid> logRepository, MessageDispatcher dispatcher,
        IAbpDistributedLock distributedLock, IUnitOfWorkManager unitOfWorkManager, IDataFilter dataFilter,
        ICurrentTenant currentTenant, IClock clock)
    {
        _logRepository = logRepository;
        _dispatcher = dispatcher;
        _distributedLock = distributedLock;
        _unitOfWorkManager = unitOfWorkManager;
        _dataFilter = dataFilter;
        _currentTenant = currentTenant;
        _clock = clock;
    }

    public async Task<MessageOutboxResult> ProcessPendingAsync(CancellationToken cancellationToken = default)
    {
        // Returns null when another instance holds the lock, which is reported as Scanned = -1.
        await using var handle = await _distributedLock.TryAcquireAsync("RenraTia:MessageOutbox", cancellationToken: cancellationToken);
        if (handle == null)
        {
            return new MessageOutboxResult { Scanned = -1 };
        }

        // A new unit of work, separate from any caller's, that is completed only after every row
        // has been handled.
        using var uow = _unitOfWorkManager.Begin(requiresNew: true);
        var now = _clock.Now;
        List<MessageLog> due;
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var query = await _logRepository.GetQueryableAsync();
            // Matches Queuing rows and failed rows whose retry time has come. Failed rows with no
            // NextRetryTime have run out of retries and never match, and neither do Skipped or
            // Success rows.
            due = await _logRepository.AsyncExecuter.ToListAsync(query
                .Where(x => x.Status == MessageSendStatus.Queuing || (x.Status == MessageSendStatus.Failed && x.NextRetryTime <= now))
                .OrderBy(x => x.CreationTime)
                .Take(100), cancellationToken);
        }

        var result = new MessageOutboxResult { Scanned = due.Count };
        foreach (var log in due)
        {
            using (_currentTenant.Change(log.TenantId))
            {
                // Only failed rows count a retry: a row with RetryCount 2 that fails again reaches
                // 3 and gets no next retry time, so it stays failed.
                await _dispatcher.DeliverAsync(log, isRetry: log.Status == MessageSendStatus.Failed);
                await _logRepository.UpdateAsync(log, autoSave: true, cancellationToken);
            }
            if (log.Status == MessageSendStatus.Success)
            {
                result.Sent++;
            }
            else
            {
                // Skipped rows are counted as failed too.
                result.Failed++;
            }
        }

        await uow.CompleteAsync(cancellationToken);
        return result;
    }
}
