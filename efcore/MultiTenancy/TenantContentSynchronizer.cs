/*
 * Snapshots the catalogue's subjects and textbooks of a scope (all, some textbooks with their
 * subjects, or some subjects with their textbooks) and writes a snapshot into one tenant's own
 * database in one transaction: the rows of the snapshot replace the tenant's rows of the same ids.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using RenraTia.EntityFrameworkCore;
using RenraTia.TextbookInfo;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Timing;

namespace RenraTia.MultiTenancy;

/// <summary>
/// Snapshot and sync are separate calls. One snapshot, read through the injected repositories, can
/// be written to many tenants with one SyncAsync call per tenant.
/// </summary>
public class TenantContentSynchronizer : ITenantContentSynchronizer, ITransientDependency
{
    private readonly IRepository<Subject, int> _subjectRepository;
    private readonly IRepository<Textbook, int> _textbookRepository;
    private readonly IRepository<TenantDatabase, Guid> _databaseRepository;
    private readonly TenantDatabaseManager _databaseManager;
    private readonly IServiceProvider _serviceProvider;
    private readonly IClock _clock;

    public TenantContentSynchronizer(IRepository<Subject, int> subjectRepository, IRepository<Textbook, int> textbookRepository,
        IRepository<TenantDatabase, Guid> databaseRepository, TenantDatabaseManager databaseManager, IServiceProvider serviceProvider, IClock clock)
    {
        _subjectRepository = subjectRepository;
        _textbookRepository = textbookRepository;
        _databaseRepository = databaseRepository;
        _databaseManager = databaseManager;
        _serviceProvider = serviceProvider;
        _clock = clock;
    }

    public async Task<TenantContentSnapshot> TakeSnapshotAsync(ContentPublishScopeType scopeType, string? scopeValue,
        CancellationToken cancellationToken = default)
    {
        // scopeValue is a comma-separated id list: "3,,7" gives [3, 7], and null or empty gives no
        // ids. A non-numeric entry makes int.Parse throw before any query runs.
        var ids = (scopeValue ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
        // AsNoTracking leaves the loaded entities detached, so SyncAsync can add them to another
        // context as new rows.
        var subjects = (await _subjectRepository.GetQueryableAsync()).AsNoTracking();
        var textbooks = (await _textbookRepository.GetQueryableAsync()).AsNoTracking();
        if (scopeType == ContentPublishScopeType.Textbooks)
        {
            textbooks = textbooks.Where(x => ids.Contains(x.Id));
            // textbooks is already filtered at this point, so only subjects that own a chosen
            // textbook are kept; ids 3 and 7 give those two textbooks and their subjects.
            subjects = subjects.Where(s => textbooks.Any(t => t.SubjectId == s.Id));
        }
        else if (scopeType == ContentPublishScopeType.Subjects)
        {
            subjects = subjects.Where(x => ids.Contains(x.Id));
            // Textbooks are matched on their subject id, so each chosen subject brings all of its
            // textbooks.
            textbooks = textbooks.Where(x => ids.Contains(x.SubjectId));
        }
        // Any other scope type leaves both queries unfiltered, so the whole catalogue is taken.
        // Version is the local clock to the second as 14 digits, and both lists are ordered by id.
        return new TenantContentSnapshot
        {
            Version = _clock.Now.ToString("yyyyMMddHHmmss"),
            Subjects = await subjects.OrderBy(x => x.Id).ToListAsync(cancellationToken),
            Textbooks = await textbooks.OrderBy(x => x.Id).ToListAsync(cancellationToken)
        };
    }

    /// <summary>
    /// Nothing is thrown out of this method. Any exception becomes a result whose ErrorStep is the
    /// stage reached (Connection, Write or Version), together with the exception's message.
    /// </summary>
    public async Task<TenantContentSyncResult> SyncAsync(Guid tenantId, TenantContentSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var step = "Connection";
        try
        {
            var database = await _databaseManager.GetByTenantIdAsync(tenantId);
            await using (var tenantContext = UnitOfWorkDbContextProvider<RenraTiaDbContext>.CreateDbContext(
                             _serviceProvider, _databaseManager.BuildConnectionString(database)))
            {
                // The deletes and inserts share this transaction. Leaving the block without
                // CommitAsync disposes it uncommitted, so a failed write leaves the tenant's rows
                // as they were.
                await using var transaction = await tenantContext.Database.BeginTransactionAsync(cancellationToken);
                step = "Write";
                var subjectIds = snapshot.SubjectIds;
                var textbookIds = snapshot.TextbookIds;
                // IgnoreQueryFilters also removes rows that the context's filters would hide, so
                // no hidden row with a snapshot id is left to clash with the insert.
                // ExecuteDeleteAsync runs in the database at once, before the adds.
                await tenantContext.Subjects.IgnoreQueryFilters().Where(x => subjectIds.Contains(x.Id)).ExecuteDeleteAsync(cancellationToken);
                await tenantContext.Textbooks.IgnoreQueryFilters().Where(x => textbookIds.Contains(x.Id)).ExecuteDeleteAsync(cancellationToken);
                tenantContext.Subjects.AddRange(snapshot.Subjects);
                tenantContext.Textbooks.AddRange(snapshot.Textbooks);
                // Inserts every snapshot row with its own id; the deletes above ran first, so
                // those ids are free.
                await tenantContext.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            }

            // The version is recorded on the TenantDatabase record only after the commit. If this
            // step fails, the tenant already has the new rows, but the result reports Version as
            // the failed step.
            step = "Version";
            database.SetContentVersion(snapshot.Version);
            await _databaseRepository.UpdateAsync(database, autoSave: true, cancellationToken);
            return new TenantContentSyncResult { Success = true, DurationMs = stopwatch.ElapsedMilliseconds, ContentVersion = snapshot.Version };
        }
        catch (Exception ex)
        {
            return new TenantContentSyncResult { DurationMs = stopwatch.ElapsedMilliseconds, ErrorStep = step, ErrorMessage = ex.Message };
        }
    }
}
