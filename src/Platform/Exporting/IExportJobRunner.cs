namespace RenraTia.Platform.Exporting;

/// <summary>
/// 导出任务执行器：后台领取任务、生成文件并更新状态。
/// </summary>
public interface IExportJobRunner
{
    /// <summary>执行指定导出任务，成功返回 true。</summary>
    Task<bool> RunAsync(Guid jobId, CancellationToken cancellationToken = default);
}
