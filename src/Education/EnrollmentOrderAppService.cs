/*
 * Serves enrollment orders to staff and client callers. It lists and fetches orders within the
 * caller's data scope, creates client-sourced orders after checks on each class, records manual
 * payments, cancels orders, and opens online payment sessions. Reads load orders with Items and
 * Payments and narrow them to the student ids returned by EducationDataScopeProvider, then map
 * them through ToDto. Every write first loads the order through GetOrderWithDetailsAsync, so an
 * order outside the caller's scope fails as not found before anything changes. Amount and state
 * rules are delegated to EnrollmentOrderManager and the order entity, and each changed order is
 * saved with autosave on.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using RenraTia.Payments;
using RenraTia.Platform;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using RenraTia.Localization;

namespace RenraTia.Education;

/// <summary>
/// 报读订单接口：查询、创建、确认收款、取消及发起在线支付。
/// </summary>
public class EnrollmentOrderAppService : RenraTiaAppService, IEnrollmentOrderAppService
{
    private readonly EnrollmentOrderManager _orderManager;
    private readonly IRepository<EnrollmentOrder, Guid> _orderRepository;
    private readonly IRepository<Student, Guid> _studentRepository;
    private readonly IRepository<CourseClass, Guid> _classRepository;
    private readonly IRepository<Course, Guid> _courseRepository;
    private readonly IRepository<ClassEnrollment, Guid> _enrollmentRepository;
    private readonly IRepository<Guardian, Guid> _guardianRepository;
    private readonly PaymentGatewaySelector _gatewaySelector;
    private readonly EducationDataScopeProvider _dataScope;
    public EnrollmentOrderAppService(
        EnrollmentOrderManager orderManager,
        IRepository<EnrollmentOrder, Guid> orderRepository,
        IRepository<Student, Guid> studentRepository,
        IRepository<CourseClass, Guid> classRepository,
        IRepository<Course, Guid> courseRepository,
        IRepository<ClassEnrollment, Guid> enrollmentRepository,
        IRepository<Guardian, Guid> guardianRepository,
        PaymentGatewaySelector gatewaySelector,
        EducationDataScopeProvider dataScope)
    {
        _orderManager = orderManager;
        _orderRepository = orderRepository;
        _studentRepository = studentRepository;
        _classRepository = classRepository;
        _courseRepository = courseRepository;
        _enrollmentRepository = enrollmentRepository;
        _guardianRepository = guardianRepository;
        _gatewaySelector = gatewaySelector;
        _dataScope = dataScope;
    }

    [Authorize("RenraTia.EnrollmentOrders")]
    public virtual async Task<PagedResultDto<EnrollmentOrderDto>> GetListAsync(GetEnrollmentOrdersInput input)
    {
        // Items and Payments are included up front because ToDto reads both collections for every
        // returned order.
        var query = await _orderRepository.WithDetailsAsync(x => x.Items, x => x.Payments);

        var scope = await _dataScope.ResolveAsync();
        var scopedStudentIds = await _dataScope.ScopedStudentIdsAsync(scope);
        // A null id set adds no filter, so the caller sees orders of all students. An empty set
        // still filters, so it matches no order at all.
        if (scopedStudentIds != null)
        {
            query = query.Where(x => scopedStudentIds.Contains(x.StudentId));
        }
        if (input.StudentId.HasValue)
        {
            query = query.Where(x => x.StudentId == input.StudentId!.Value);
        }
        if (input.ClassId.HasValue)
        {
            // An order matches when any one of its items targets the class, so an order spanning
            // several classes is listed under each of them.
            query = query.Where(x => x.Items.Any(i => i.ClassId == input.ClassId.Value));
        }
        if (input.Status.HasValue)
        {
            query = query.Where(x => x.Status == input.Status.Value);
        }
        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            // The text is trimmed before the substring match, so " A12 " searches for "A12" in
            // both the order number and the student name.
            var filter = input.FilterText!.Trim();
            query = query.Where(x => x.OrderNo.Contains(filter) || x.StudentName.Contains(filter));
        }

        // The count runs on the filtered query before paging, so TotalCount covers every match
        // while the page holds at most MaxResultCount orders, newest first.
        var totalCount = await AsyncExecuter.CountAsync(query);
        var orders = await AsyncExecuter
            .ToListAsync(
                query.OrderByDescending(x => x.CreationTime).Skip(input.SkipCount).Take(input.MaxResultCount));
        return new PagedResultDto<EnrollmentOrderDto>(
            totalCount,
            orders.Select(ToDto).ToList());
    }

    [Authorize("RenraTia.EnrollmentOrders")]
    public virtual async Task<EnrollmentOrderDto> GetAsync(Guid id)
    {
        var order = await GetOrderWithDetailsAsync(id);
        return ToDto(order);
    }

    /// <summary>创建客户端来源的报读订单。</summary>
    [Authorize("RenraTia.EnrollmentOrders.Create")]
    public virtual async Task<EnrollmentOrderDto> CreateAsync(CreateEnrollmentOrderInput input)
    {
        // An empty item list is rejected before any student or class lookup runs.
        if (input.Items.Count == 0)
        {
            throw new UserFriendlyException(L["EnrollmentOrders:ItemsRequired"]);
        }

        // The student's name is copied onto the order as StudentName, and the name is taken from
        // this lookup.
        var student = await _studentRepository.GetAsync(input.StudentId);
        // Class ids are de-duplicated so the batch load fetches each class once; duplicate items
        // still each pass through every check in the loop below.
        var classIds = input.Items.Select(x => x.ClassId).Distinct().ToList();
        var classes = await _classRepository.GetListAsync(x => classIds.Contains(x.Id));

        foreach (var draft in input.Items)
        {
            // A class id missing from the batch result aborts creation with
            // EntityNotFoundException before any order is built.
            var courseClass = classes.FirstOrDefault(x => x.Id == draft.ClassId)
                              ?? throw new EntityNotFoundException(typeof(CourseClass), draft.ClassId);
            if (courseClass.Status == ClassStatus.Closed)
            {
                throw new UserFriendlyException(L["Enrollments:ClassClosed"]);
            }
            var course = await _courseRepository.GetAsync(courseClass.CourseId);
            if (!course.IsEnabled)
            {
                throw new UserFriendlyException(L["Enrollments:CourseDisabled"]);
            }
            // Capacity check with a worked case: Capacity 20 and 20 occupied seats gives 20 >= 20,
            // so the item is rejected. The message then has {capacity} replaced by "20".
            var occupiedSeats = await _orderManager.CountOccupiedSeatsAsync(draft.ClassId);
            if (occupiedSeats >= courseClass.Capacity)
            {
                throw new UserFriendlyException(L["Enrollments:ClassFull"]
                    .Value.Replace("{capacity}", courseClass.Capacity.ToString()));
            }
            // 已有生效名单或待支付订单时返回友好提示。
            if (await _orderManager.HasBlockingEnrollmentOrOrderAsync(input.StudentId, draft.ClassId))
            {
                throw new UserFriendlyException(L["Enrollments:AlreadyEnrolled"]);
            }
        }

        // The guardian is resolved only after every item has passed its checks, so a rejected
        // request never reaches this lookup.
        var guardianUserId = await ResolveGuardianUserIdAsync(input.StudentId);
        // The order gets a 30-minute payment window from Clock.Now, while the caller's ValidTo is
        // passed through as a separate value.
        var order = await _orderManager.CreateOrderAsync(
            CurrentTenant.Id,
            input.StudentId,
            student.Name,
            EnrollmentOrderSource.Client,
            guardianUserId,
            input.Items
                .Select(x => new EnrollmentOrderItemDraft(x.ClassId, x.Sessions, x.Amount))
                .ToList(),
            Clock.Now.AddMinutes(30),
            input.ValidTo,
            input.Remark);
        // Autosave is on, so the insert is flushed before the DTO is built from the same entity.
        await _orderRepository.InsertAsync(order, true);
        return ToDto(order);
    }

    /// <summary>
    /// Only guardians with a linked user are considered. Sorting the bool IsPrimary in descending
    /// order puts primary guardians first, and the result is null when no guardian has a user.
    /// </summary>
    private async Task<Guid?> ResolveGuardianUserIdAsync(Guid studentId)
    {
        var guardians = await _guardianRepository.GetListAsync(g => g.StudentId == studentId && g.UserId != null);
        return guardians.OrderByDescending(g => g.IsPrimary)
            .Select(g => g.UserId)
            .FirstOrDefault();
    }

    /// <summary>确认报读收款。</summary>
    [Authorize("RenraTia.EnrollmentOrders.Pay")]
    public virtual async Task<EnrollmentOrderDto> ConfirmPaymentAsync(Guid id, ConfirmEnrollmentPaymentInput input)
    {
        var order = await GetOrderWithDetailsAsync(id);
        // The operator is taken from CurrentUser, and whether the amount is accepted is decided
        // inside the manager, not here.
        await _orderManager.ConfirmPaymentAsync(
            order,
            input.Amount,
            input.Method,
            input.ExternalTransactionId,
            CurrentUser.Id,
            CurrentUser.UserName,
            Clock.Now,
            input.Remark);
        // The order is saved only after the manager call returns, so if that call throws, nothing
        // is persisted.
        await _orderRepository.UpdateAsync(order, true);
        return ToDto(order);
    }

    /// <summary>取消报读订单。</summary>
    [Authorize("RenraTia.EnrollmentOrders.Cancel")]
    public virtual async Task<EnrollmentOrderDto> CancelAsync(Guid id, CancelEnrollmentOrderInput input)
    {
        var order = await GetOrderWithDetailsAsync(id);
        // Whether the current status allows cancelling is enforced by the entity's Cancel method.
        order.Cancel(input.Reason, Clock.Now);
        await _orderRepository.UpdateAsync(order, true);
        return ToDto(order);
    }

    /// <summary>发起在线支付，由网关选择器决定支付网关。</summary>
    [Authorize("RenraTia.EnrollmentOrders")]
    public virtual async Task<EnrollmentPaymentSessionDto> CreatePaymentAsync(Guid id, PaymentScene scene)
    {
        var order = await GetOrderWithDetailsAsync(id);
        // A non-payable order is refused before any gateway is contacted. The exception carries a
        // fixed Code that clients can match on.
        if (!order.IsPayable)
        {
            throw new UserFriendlyException(L["EnrollmentPayments:OrderNotPayable"])
            {
                Code = "RenraTia:Education:OrderNotPayable"
            };
        }
        var gateway = _gatewaySelector.Get();
        var result = await gateway.CreateAsync(order, scene);
        // ExpireTime falls back to the order's own expiry when the gateway returns none. DueAmount
        // is rounded to two places away from zero, e.g. 300.00 - 99.995 = 200.005 becomes 200.01.
        return new EnrollmentPaymentSessionDto
        {
            OrderId = order.Id,
            OrderNo = order.OrderNo,
            Provider = result.Provider,
            CodeUrl = result.CodeUrl,
            PayUrl = result.PayUrl,
            ExpireTime = result.ExpireTime ?? order.ExpireTime,
            DueAmount = decimal.Round(order.PayableAmount - order.PaidAmount, 2, MidpointRounding.AwayFromZero)
        };
    }

    /// <summary>
    /// The same scope filter as the list is applied here, so an id belonging to an out-of-scope
    /// student throws the same EntityNotFoundException as an id that does not exist.
    /// </summary>
    private async Task<EnrollmentOrder> GetOrderWithDetailsAsync(Guid id)
    {
        var query = await _orderRepository.WithDetailsAsync(x => x.Items, x => x.Payments);
        var scope = await _dataScope.ResolveAsync();
        var scopedStudentIds = await _dataScope.ScopedStudentIdsAsync(scope);
        if (scopedStudentIds != null)
        {
            query = query.Where(x => scopedStudentIds.Contains(x.StudentId));
        }
        var order = await AsyncExecuter.FirstOrDefaultAsync(query.Where(x => x.Id == id));
        return order ?? throw new EntityNotFoundException(typeof(EnrollmentOrder), id);
    }

    /// <summary>
    /// DueAmount is shown only for Unpaid or PartiallyPaid orders, rounded as in
    /// CreatePaymentAsync; any other status reports zero whatever the stored amounts are.
    /// </summary>
    private static EnrollmentOrderDto ToDto(EnrollmentOrder x) => new()
    {
        Id = x.Id,
        OrderNo = x.OrderNo,
        StudentId = x.StudentId,
        StudentName = x.StudentName,
        GuardianUserId = x.GuardianUserId,
        ListAmount = x.ListAmount,
        DiscountAmount = x.DiscountAmount,
        PayableAmount = x.PayableAmount,
        PaidAmount = x.PaidAmount,
        RefundedAmount = x.RefundedAmount,
        DueAmount = x.Status is EnrollmentOrderStatus.Unpaid or EnrollmentOrderStatus.PartiallyPaid
            ? decimal.Round(x.PayableAmount - x.PaidAmount, 2, MidpointRounding.AwayFromZero)
            : decimal.Zero,
        Status = x.Status,
        Source = x.Source,
        PayMethod = x.PayMethod,
        ExpireTime = x.ExpireTime,
        PaidTime = x.PaidTime,
        CancelReason = x.CancelReason,
        ValidTo = x.ValidTo,
        Remark = x.Remark,
        Items = x.Items.Select(i => new EnrollmentOrderItemDto
        {
            Id = i.Id,
            ClassId = i.ClassId,
            ClassName = i.ClassName,
            CourseId = i.CourseId,
            CourseName = i.CourseName,
            BillingType = i.BillingType,
            Sessions = i.Sessions,
            UnitPrice = i.UnitPrice,
            Amount = i.Amount,
            EnrollmentId = i.EnrollmentId
        }).ToList(),
        Payments = x.Payments.Select(p => new EnrollmentPaymentDto
        {
            Id = p.Id,
            Amount = p.Amount,
            Method = p.Method,
            ExternalTransactionId = p.ExternalTransactionId,
            PaidTime = p.PaidTime,
            OperatorName = p.OperatorName,
            Remark = p.Remark
        }).ToList(),
        CreationTime = x.CreationTime
    };
}
