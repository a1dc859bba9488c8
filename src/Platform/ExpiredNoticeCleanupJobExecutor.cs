/*
 * Deletes draft notices that were never published and were created more than 90 days before the
 * current clock time. It works in its own unit of work and reports how many notices were removed.
 * The deletes are queued with autoSave off and are written when the unit of work completes.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Platform;

/// <summary>
/// 内置清理任务：删除 90 天前创建且从未发布的草稿通知。
/// </summary>
[ExposeServices(typeof(IScheduledJobExecutor))]
public class ExpiredNoticeCleanupJobExecutor : IScheduledJobExecutor, ITransientDependency
{
    private readonly IRepository<SysNotice, Guid> _noticeRepository;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IClock _clock;

    public ExpiredNoticeCleanupJobExecutor(
        IRepository<SysNotice, Guid> noticeRepository,
        IUnitOfWorkManager unitOfWorkManager,
        IClock clock)
    {
        _noticeRepository = noticeRepository;
        _unitOfWorkManager = unitOfWorkManager;
        _clock = clock;
    }

    public string Key => "notice-cleanup";

    public string DisplayName => "过期通知清理";

    public string Description => "删除 90 天前创建且从未发布的草稿通知。";

    public async System.Threading.Tasks.Task<string> ExecuteAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        // Uses IClock rather than DateTime, so the cutoff follows the application's clock setting;
        // creation times strictly earlier than now minus 90 days qualify.
        var deadline = _clock.Now.AddDays(-90);
        // requiresNew keeps this cleanup out of any ambient unit of work, so it commits or rolls
        // back on its own.
        using var uow = _unitOfWorkManager.Begin(requiresNew: true);
        var expired = await _noticeRepository.GetListAsync(
            x => !x.IsPublished && x.CreationTime < deadline);
        if (expired.Count > 0)
        {
            await _noticeRepository.DeleteManyAsync(expired, autoSave: false, cancellationToken: cancellationToken);
        }

        await uow.CompleteAsync(cancellationToken);
        return expired.Count == 0 ? "没有需要清理的草稿通知" : $"已清理 {expired.Count} 条草稿通知";
    }
}
