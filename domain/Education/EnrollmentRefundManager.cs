/*
 * Refunds of paid enrollment orders: asking one (within what is still refundable in money and
 * sessions, counting the refunds already waiting for review) and, once approved, paying it out:
 * the order's refunded amount grows and the sessions and amount are taken back from its
 * enrollments (a full refund also withdraws them).
 */
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using RenraTia.Platform.Numbering;

namespace RenraTia.Education;

public class EnrollmentRefundManager : DomainService
{
    private readonly IRepository<EnrollmentRefund, Guid> _refundRepository;
    private readonly IRepository<EnrollmentOrder, Guid> _orderRepository;
    private readonly IRepository<ClassEnrollment, Guid> _enrollmentRepository;
    private readonly INumberingService _numberingService;

    public EnrollmentRefundManager(IRepository<EnrollmentRefund, Guid> refundRepository, IRepository<EnrollmentOrder, Guid> orderRepository,
        IRepository<ClassEnrollment, Guid> enrollmentRepository, INumberingService numberingService)
    {
        _refundRepository = refundRepository;
        _orderRepository = orderRepository;
        _enrollmentRepository = enrollmentRepository;
        _numberingService = numberingService;
    }

    /// <summary>Builds a refund waiting for review (not saved); a full refund takes all that is left.</summary>
    public virtual async Task<EnrollmentRefund> CreateRefundAsync(Guid? tenantId, Guid orderId, EnrollmentRefundMode mode, decimal amount,
        int sessions, string reason, Guid? operatorUserId, string? operatorName)
    {
        var order = await _orderRepository.GetAsync(orderId);
        if (!order.IsFullyPaid || order.Status == EnrollmentOrderStatus.FullyRefunded)
        {
            throw new BusinessException("RenraTia:Education:OrderNotRefundable").WithData("orderNo", order.OrderNo);
        }
        var waiting = await _refundRepository.GetListAsync(x => x.OrderId == orderId && x.Status == EnrollmentRefundStatus.PendingReview);
        var refundable = order.PaidAmount - order.RefundedAmount - waiting.Sum(x => x.Amount);
        var remainingSessions = (await _enrollmentRepository.GetListAsync(x => x.OrderId == orderId)).Sum(x => Math.Max(0, x.RemainingSessions))
                                - waiting.Sum(x => x.SessionsToRevoke);
        if (mode == EnrollmentRefundMode.Full)
        {
            (amount, sessions) = (refundable, Math.Max(0, remainingSessions));
        }
        if (amount <= 0 || amount > refundable)
        {
            throw new BusinessException("RenraTia:Education:RefundAmountInvalid").WithData("refundable", refundable.ToString("0.00"));
        }
        if (sessions < 0 || sessions > Math.Max(0, remainingSessions))
        {
            throw new BusinessException("RenraTia:Education:RefundSessionsInvalid").WithData("remaining", Math.Max(0, remainingSessions));
        }

        string refundNo;
        // Numbered on the host: the review handler finds the refund by its number across tenants.
        using (CurrentTenant.Change(null))
        {
            refundNo = await _numberingService.NextAsync("EnrollmentRefund", "RF");
        }
        return new EnrollmentRefund(GuidGenerator.Create(), tenantId, orderId, refundNo, mode, amount, sessions, reason, operatorUserId, operatorName);
    }

    /// <summary>Pays out an approved refund (once: a refund no longer waiting is left as it is).</summary>
    public virtual async Task ExecuteRefundAsync(Guid refundId, string ticketNo, CancellationToken cancellationToken = default)
    {
        var refund = await _refundRepository.GetAsync(refundId, cancellationToken: cancellationToken);
        if (refund.Status != EnrollmentRefundStatus.PendingReview)
        {
            return;
        }
        var order = await _orderRepository.GetAsync(refund.OrderId, cancellationToken: cancellationToken);
        order.Refund(refund.Amount);

        var (sessions, amount) = (refund.SessionsToRevoke, refund.Amount);
        foreach (var enrollment in await _enrollmentRepository.GetListAsync(x => x.OrderId == order.Id, cancellationToken: cancellationToken))
        {
            var takenSessions = Math.Min(sessions, Math.Max(0, enrollment.RemainingSessions));
            var takenAmount = Math.Min(amount, Math.Max(0, enrollment.RemainingAmount));
            enrollment.AdjustSessions(-takenSessions);
            enrollment.AdjustAmount(-takenAmount);
            (sessions, amount) = (sessions - takenSessions, amount - takenAmount);
            if (refund.Mode == EnrollmentRefundMode.Full && enrollment.Status is EnrollmentStatus.Applied or EnrollmentStatus.Active or EnrollmentStatus.Suspended)
            {
                enrollment.Withdraw();
            }
            await _enrollmentRepository.UpdateAsync(enrollment, cancellationToken: cancellationToken);
        }

        refund.MarkRefunded(ticketNo, Clock.Now);
        await _orderRepository.UpdateAsync(order, cancellationToken: cancellationToken);
        await _refundRepository.UpdateAsync(refund, autoSave: true, cancellationToken: cancellationToken);
    }
}
