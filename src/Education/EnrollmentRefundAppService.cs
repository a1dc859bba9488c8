/*
 * Lists, reads and creates enrollment refunds, limiting what each caller sees to the orders their
 * education data scope allows. Reads resolve the scope to a set of visible order ids, filter
 * refunds by those ids, and add each refund's order number and student name from its order.
 * Creation has the refund manager build the refund, saves it, and opens a review ticket keyed by
 * the refund number. The ticket number is then written back onto the refund. The review handler
 * later finds the refund by that same number once the ticket is decided.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using RenraTia.MultiTenancy;
using RenraTia.Platform;
using RenraTia.Reviews;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.ObjectMapping;
using Volo.Abp;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace RenraTia.Education;

public class EnrollmentRefundAppService : RenraTiaAppService, IEnrollmentRefundAppService
{
    private readonly EnrollmentRefundManager _refundManager;
    private readonly ReviewManager _reviewManager;
    private readonly IRepository<EnrollmentRefund, Guid> _refundRepository;
    private readonly IRepository<EnrollmentOrder, Guid> _orderRepository;
    /// <summary>
    /// Turns the caller's resolved scope into a set of order ids; when that set is null, the
    /// WhereIf calls below apply no order restriction at all.
    /// </summary>
    private readonly EducationDataScopeProvider _dataScope;

    public EnrollmentRefundAppService(
        EnrollmentRefundManager refundManager,
        ReviewManager reviewManager,
        IRepository<EnrollmentRefund, Guid> refundRepository,
        IRepository<EnrollmentOrder, Guid> orderRepository,
        EducationDataScopeProvider dataScope)
    {
        _refundManager = refundManager;
        _reviewManager = reviewManager;
        _refundRepository = refundRepository;
        _orderRepository = orderRepository;
        _dataScope = dataScope;
    }

    [Authorize("RenraTia.EnrollmentOrders")]
    public virtual async Task<PagedResultDto<EnrollmentRefundDto>> GetListAsync(GetEnrollmentRefundsInput input)
    {
        IQueryable<EnrollmentRefund> query = await _refundRepository.GetQueryableAsync();
        var scopedOrderIds = await _dataScope.ScopedOrderIdsAsync(await _dataScope.ResolveAsync());
        IQueryable<EnrollmentOrder> orderQuery = await _orderRepository.GetQueryableAsync();
        // The visible order ids are loaded into a list first, so the refund query below filters on
        // a fixed id list rather than on a nested scope query.
        var visibleOrderIds = await AsyncExecuter.ToListAsync(orderQuery
            .WhereIf(scopedOrderIds != null, o => scopedOrderIds!.Contains(o.Id))
            .Select(o => o.Id));
        query = query.Where(r => visibleOrderIds.Contains(r.OrderId));

        if (input.OrderId.HasValue)
        {
            query = query.Where(r => r.OrderId == input.OrderId.Value);
        }

        if (input.Status.HasValue)
        {
            query = query.Where(r => r.Status == input.Status.Value);
        }

        // An inner join that adds the order number and student name to each row; these also feed
        // the text filter below.
        var projected = from r in query
                        join o in orderQuery on r.OrderId equals o.Id
                        select new { refund = r, OrderNo = o.OrderNo, StudentName = o.StudentName };

        // The filter text is trimmed and matched as a substring against the refund number, the
        // operator name (skipped when null), the order number and the student name; one match is
        // enough.
        if (!string.IsNullOrWhiteSpace(input.FilterText))
        {
            projected = projected.Where(x =>
                x.refund.RefundNo.Contains(input.FilterText!.Trim()) ||
                (x.refund.OperatorName != null && x.refund.OperatorName.Contains(input.FilterText!.Trim())) ||
                x.OrderNo.Contains(input.FilterText!.Trim()) ||
                x.StudentName.Contains(input.FilterText!.Trim()));
        }

        // Counted before Skip/Take so the total covers every matching refund, not just the current
        // page, which is ordered newest first.
        var totalCount = await AsyncExecuter.CountAsync(projected);
        var rows = await AsyncExecuter.ToListAsync(projected
            .OrderByDescending(x => x.refund.CreationTime)
            .Skip(input.SkipCount)
            .Take(input.MaxResultCount));

        var items = rows
            .Select(x => ToDto(x.refund, x.OrderNo, x.StudentName))
            .ToList();

        return new PagedResultDto<EnrollmentRefundDto>(totalCount, items);
    }

    [Authorize("RenraTia.EnrollmentOrders")]
    public virtual async Task<EnrollmentRefundDto> GetAsync(Guid id)
    {
        // The repository throws a not-found error when no refund has this id.
        var refund = await _refundRepository.GetAsync(id);
        var scopedOrderIds = await _dataScope.ScopedOrderIdsAsync(await _dataScope.ResolveAsync());
        IQueryable<EnrollmentOrder> orderQuery = await _orderRepository.GetQueryableAsync();
        var orderVisible = await AsyncExecuter.AnyAsync(orderQuery
            .Where(o => o.Id == refund.OrderId)
            .WhereIf(scopedOrderIds != null, o => scopedOrderIds!.Contains(o.Id)));
        // A refund whose order lies outside the caller's scope gets the same not-found error as a
        // missing refund, so the caller can't tell the two apart.
        if (!orderVisible)
        {
            throw new EntityNotFoundException(typeof(EnrollmentRefund), id);
        }

        var (orderNo, studentName) = await GetOrderSnapshotAsync(refund.OrderId);
        return ToDto(refund, orderNo, studentName);
    }

    [Authorize("RenraTia.EnrollmentOrders.Refund")]
    public virtual async Task<EnrollmentRefundDto> CreateAsync(Guid orderId, CreateEnrollmentRefundInput input)
    {
        var refund = await _refundManager.CreateRefundAsync(
            CurrentTenant.Id,
            orderId,
            input.Mode,
            input.Amount,
            input.Sessions,
            input.Reason,
            CurrentUser.Id,
            CurrentUser.UserName);

        // Saved at once so the refund is stored before the review ticket refers to its RefundNo.
        await _refundRepository.InsertAsync(refund, autoSave: true);

        // The business type string and the RefundNo key must match
        // EnrollmentRefundReviewHandler.BizType and its lookup by refund number, or the approval
        // callbacks can't find this refund.
        var ticket = await _reviewManager.CreateAsync(
            CurrentTenant.Id,
            "EnrollmentRefund",
            refund.RefundNo,
            CurrentUser.GetId(),
            CurrentUser.UserName ?? CurrentUser.GetId().ToString("N"),
            [(input.ApproverUserId, input.ApproverName)]);

        // Records the ticket number on the refund and saves again, so the refund shows which
        // review it is waiting on.
        refund.MarkSubmitted(ticket.TicketNo);
        await _refundRepository.UpdateAsync(refund, autoSave: true);

        var (orderNo, studentName) = await GetOrderSnapshotAsync(refund.OrderId);
        return ToDto(refund, orderNo, studentName);
    }

    /// <summary>
    /// Both values are null when no order has this id; the DTO then carries null order number and
    /// student name.
    /// </summary>
    private async Task<(string? OrderNo, string? StudentName)> GetOrderSnapshotAsync(Guid orderId)
    {
        var order = (await _orderRepository.GetListAsync(o => o.Id == orderId)).FirstOrDefault();
        return (order?.OrderNo, order?.StudentName);
    }

    private static EnrollmentRefundDto ToDto(EnrollmentRefund refund, string? orderNo, string? studentName)
    {
        return new EnrollmentRefundDto
        {
            Id = refund.Id,
            RefundNo = refund.RefundNo,
            OrderId = refund.OrderId,
            OrderNo = orderNo,
            StudentName = studentName,
            Amount = refund.Amount,
            SessionsToRevoke = refund.SessionsToRevoke,
            Reason = refund.Reason,
            Status = refund.Status,
            ReviewTicketNo = refund.ReviewTicketNo,
            OperatorName = refund.OperatorName,
            Remark = refund.Remark,
            CreationTime = refund.CreationTime,
            RefundedTime = refund.RefundedTime
        };
    }
}
