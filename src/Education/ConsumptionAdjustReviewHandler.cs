/*
 * Handles review callbacks for lesson or balance adjustment requests. Every callback first finds
 * the request by its request number, then changes its status and saves it. On approval, the
 * request's delta is applied to its enrollment, and a manual consumption log is written with the
 * ticket number and the new balances. The request is saved last. The reviewer summary uses the
 * same rule as approval to choose between showing sessions and showing amount.
 */
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Education;
using RenraTia.Localization;
using RenraTia.Reviews;
using Microsoft.Extensions.Localization;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using System;
using System.Linq;

namespace RenraTia.Education;

/// <summary>
/// 课次/金额调整单的跨模块审核处理器。审核通过后写回扣费汇总 + 套餐消费流水（日志），保留完整溯源链。
/// 按单号查找调整单时禁用 IMultiTenant 过滤，以便在无租户上下文时也能找到审批单。
/// </summary>
public class ConsumptionAdjustReviewHandler(
    IRepository<ConsumptionAdjustRequest, Guid> requestRepository,
    IRepository<ClassEnrollment, Guid> enrollmentRepository,
    IRepository<ConsumptionLog, Guid> logRepository,
        IStringLocalizer<RenraTiaResource> localizer,
    IGuidGenerator guidGenerator,
    ICurrentTenant currentTenant,
    IClock clock,
    IDataFilter dataFilter) : IReviewHandler, ITransientDependency
{
    public string BizType => "ConsumptionAdjust";

    public string DisplayName => localizer["Review:BizType:ConsumptionAdjust"].Value;

    public string? ActPermission => "RenraTia.Consumptions.Manage";

    public string? BuildDetailUrl(string bizKey) => "~/Consumptions";

    public async Task<ReviewBizSummary> BuildSummaryAsync(string bizKey, CancellationToken cancellationToken = default)
    {
        var request = await FindByRequestNoAsync(bizKey)
            ?? throw new BusinessException("RenraTia:Review:BizNotFound").WithData("bizKey", bizKey);
        // Sessions take precedence: SessionsDelta 3 shows "+3 课次"; with SessionsDelta 0 and
        // AmountDelta -50 it shows "-50.00 元".
        var delta = request.SessionsDelta != 0
            ? $"{request.SessionsDelta:+0;-0;0} 课次"
            : $"{request.AmountDelta:+0.00;-0.00;0.00} 元";
        return new ReviewBizSummary(
            $"{localizer["Review:BizType:ConsumptionAdjust"]} {request.RequestNo}",
            $"{request.StudentName} · {request.ClassName} · {delta}");
    }

    public async Task OnApprovedAsync(ReviewTicket ticket, string? remark, CancellationToken cancellationToken = default)
    {
        // The request, its enrollment and the log are the school's: read and written in the
        // ticket's tenant, whoever approves. A missing request is silently ignored here, whereas
        // BuildSummaryAsync throws BizNotFound.
        using var tenant = currentTenant.Change(ticket.TenantId);
        var request = await FindByRequestNoAsync(ticket.BizKey);
        if (request == null) return;
        if (!request.MarkApproved(ticket.TicketNo, clock.Now)) return; // 已非待审核状态（幂等，防重复写账）

        var enrollment = await enrollmentRepository.GetAsync(request.EnrollmentId);
        // Only one delta is applied to the enrollment, with sessions preferred, but the log below
        // records both SessionsDelta and AmountDelta.
        if (request.SessionsDelta != 0)
        {
            enrollment.AdjustSessions(request.SessionsDelta);
        }
        else
        {
            enrollment.AdjustAmount(request.AmountDelta);
        }

        // The log below reads RemainingSessions and RemainingAmount from this adjusted enrollment,
        // so it records the balances after the change.
        await enrollmentRepository.UpdateAsync(enrollment, autoSave: true, cancellationToken: cancellationToken);

        // 审批写回必须伴随一条套餐消费流水，流水正文记录审核单号以便交叉追溯
        await logRepository.InsertAsync(new ConsumptionLog(
            guidGenerator.Create(), currentTenant.Id, enrollment.Id, enrollment.StudentId, enrollment.StudentName,
            enrollment.ClassId, enrollment.ClassName, null, null, ConsumptionLogType.Manual,
            request.SessionsDelta, request.AmountDelta, enrollment.RemainingSessions, enrollment.RemainingAmount,
            "审批单 " + ticket.TicketNo + (request.Remark.IsNullOrWhiteSpace() ? string.Empty : "：" + request.Remark)),
            autoSave: true, cancellationToken: cancellationToken);

        // The approved status set by MarkApproved is saved only here, after the enrollment and the
        // log.
        await requestRepository.UpdateAsync(request, autoSave: true, cancellationToken: cancellationToken);
    }

    public async Task OnRejectedAsync(ReviewTicket ticket, string? remark, CancellationToken cancellationToken = default)
    {
        using var tenant = currentTenant.Change(ticket.TenantId);
        var request = await FindByRequestNoAsync(ticket.BizKey);
        if (request == null) return;
        // The result of MarkRejected is not checked, so the request is saved whatever its prior
        // status.
        request.MarkRejected(ticket.TicketNo, clock.Now);
        await requestRepository.UpdateAsync(request, autoSave: true, cancellationToken: cancellationToken);
    }

    public async Task OnWithdrawnAsync(ReviewTicket ticket, CancellationToken cancellationToken = default)
    {
        using var tenant = currentTenant.Change(ticket.TenantId);
        var request = await FindByRequestNoAsync(ticket.BizKey);
        if (request == null) return;
        request.MarkCancelled(clock.Now);
        await requestRepository.UpdateAsync(request, autoSave: true, cancellationToken: cancellationToken);
    }

    private async Task<ConsumptionAdjustRequest?> FindByRequestNoAsync(string requestNo)
    {
        // Disposing the using block turns tenant filtering back on. Several matching request
        // numbers yield the first one, and none yields null.
        using (dataFilter.Disable<IMultiTenant>())
        {
            return (await requestRepository.GetListAsync(x => x.RequestNo == requestNo)).FirstOrDefault();
        }
    }
}
