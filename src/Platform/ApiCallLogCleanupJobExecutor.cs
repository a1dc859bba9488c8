/*
 * Deletes open-platform API call logs created more than 30 days ago, inside a unit of work of its
 * own, and returns a count message for the run history. Expired rows are first loaded into memory
 * and then deleted as one batch; when none are expired, the delete is skipped.
 */
using RenraTia.Platform.OpenApi;
using System;
using System.Collections.Generic;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Platform;

/// <summary>
/// 内置清理任务：删除 30 天前的开放平台调用日志。
/// 这种无状态、可重复执行的小活，最适合用来验证"管理后台加一条定时任务"的链路。
/// </summary>
[ExposeServices(typeof(IScheduledJobExecutor))]
public class ApiCallLogCleanupJobExecutor : IScheduledJobExecutor, ITransientDependency
{
    private readonly IRepository<ApiCallLog, Guid> _logRepository;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IClock _clock;

    public ApiCallLogCleanupJobExecutor(
        IRepository<ApiCallLog, Guid> logRepository,
        IUnitOfWorkManager unitOfWorkManager,
        IClock clock)
    {
        _logRepository = logRepository;
        _unitOfWorkManager = unitOfWorkManager;
        _clock = clock;
    }

    public string Key => "api-call-log-cleanup";

    public string DisplayName => "API 调用日志清理";

    public string Description => "删除 30 天前的开放平台调用日志，控制表体积。";

    public async System.Threading.Tasks.Task<string> ExecuteAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        // Strict less-than below means a log created exactly 30 days before now is kept.
        var deadline = _clock.Now.AddDays(-30);
        using var uow = _unitOfWorkManager.Begin(requiresNew: true);
        var expired = await _logRepository.GetListAsync(x => x.CreationTime < deadline);
        if (expired.Count > 0)
        {
            // autoSave writes the deletes immediately; CompleteAsync below then commits the unit
            // of work.
            await _logRepository.DeleteManyAsync(expired, autoSave: true, cancellationToken: cancellationToken);
        }

        await uow.CompleteAsync(cancellationToken);
        return expired.Count == 0 ? "没有需要清理的日志" : $"已清理 {expired.Count} 条 30 天前的调用日志";
    }
}
