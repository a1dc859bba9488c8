/*
 * Enrollment orders: seats taken in a class (enrollments plus open orders), the duplicate check,
 * building a numbered order from class drafts, taking a payment, and making the enrollments of a
 * paid order.
 */
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using RenraTia.Platform.Numbering;

namespace RenraTia.Education;

/// <summary>One class to buy: the sessions and the amount.</summary>
public record EnrollmentOrderItemDraft(Guid ClassId, int PurchasedSessions, decimal PurchasedAmount);

public class EnrollmentOrderManager : DomainService
{
    private static readonly EnrollmentStatus[] SeatStatuses = [EnrollmentStatus.Applied, EnrollmentStatus.Active, EnrollmentStatus.Suspended];

    private readonly IRepository<EnrollmentOrder, Guid> _orderRepository;
    private readonly IRepository<ClassEnrollment, Guid> _enrollmentRepository;
    private readonly IRepository<CourseClass, Guid> _classRepository;
    private readonly IRepository<Course, Guid> _courseRepository;
    private readonly INumberingService _numberingService;

    public EnrollmentOrderManager(IRepository<EnrollmentOrder, Guid> orderRepository, IRepository<ClassEnrollment, Guid> enrollmentRepository,
        IRepository<CourseClass, Guid> classRepository, IRepository<Course, Guid> courseRepository, INumberingService numberingService)
    {
        _orderRepository = orderRepository;
        _enrollmentRepository = enrollmentRepository;
        _classRepository = classRepository;
        _courseRepository = courseRepository;
        _numberingService = numberingService;
    }

    /// <summary>Seats held in the class: its current enrollments and the items of open orders not yet enrolled.</summary>
    public virtual async Task<int> CountOccupiedSeatsAsync(Guid classId)
    {
        var enrolled = await _enrollmentRepository.CountAsync(x => x.ClassId == classId && SeatStatuses.Contains(x.Status));
        var pending = await AsyncExecuter.CountAsync((await _orderRepository.GetQueryableAsync())
            .Where(o => o.Status == EnrollmentOrderStatus.PendingPayment || o.Status == EnrollmentOrderStatus.PartiallyPaid)
            .SelectMany(o => o.Items)
            .Where(i => i.ClassId == classId && i.EnrollmentId == null));
        return enrolled + pending;
    }

    /// <summary>Whether the student already has a place in the class or an open order for it.</summary>
    public virtual async Task<bool> HasBlockingEnrollmentOrOrderAsync(Guid studentId, Guid classId)
    {
        return await _enrollmentRepository.AnyAsync(x => x.StudentId == studentId && x.ClassId == classId && SeatStatuses.Contains(x.Status))
               || await _orderRepository.AnyAsync(o => o.StudentId == studentId && o.Items.Any(i => i.ClassId == classId)
                   && (o.Status == EnrollmentOrderStatus.PendingPayment || o.Status == EnrollmentOrderStatus.PartiallyPaid));
    }

    /// <summary>Builds a pending order (not saved) with one item per draft, priced as the draft says.</summary>
    public virtual async Task<EnrollmentOrder> CreateOrderAsync(Guid? tenantId, Guid studentId, string studentName, EnrollmentOrderSource source,
        Guid? operatorUserId, List<EnrollmentOrderItemDraft> items, DateTime expireAt, DateTime? validTo, string? remark)
    {
        string orderNo;
        // Numbered on the host: a gateway notice finds the order by its number across tenants.
        using (CurrentTenant.Change(null))
        {
            orderNo = await _numberingService.NextAsync("EnrollmentOrder", "EO");
        }
        var order = new EnrollmentOrder(GuidGenerator.Create(), tenantId, orderNo, studentId, studentName, operatorUserId, source,
            expireAt, validTo, remark);
        foreach (var draft in items)
        {
            var courseClass = await _classRepository.GetAsync(draft.ClassId);
            var course = await _courseRepository.GetAsync(courseClass.CourseId);
            order.AddItem(GuidGenerator.Create(), courseClass, course.BillingType, draft.PurchasedSessions, draft.PurchasedAmount);
        }
        return order;
    }

    /// <summary>Takes a payment on an open order; once the order is paid in full its enrollments are made.</summary>
    public virtual async Task<(bool BecamePaid, List<ClassEnrollment> Enrollments)> ConfirmPaymentAsync(EnrollmentOrder order, decimal amount,
        EnrollmentPayMethod method, string? externalTransactionId, Guid? payerUserId, string? operatorRemark, DateTime now, string? remark)
    {
        if (!order.AddPayment(GuidGenerator.Create(), amount, method, externalTransactionId, payerUserId, operatorRemark, now, remark))
        {
            return (false, []);
        }
        return (true, await CreateEnrollmentsForPaidOrderAsync(order));
    }

    /// <summary>Makes an enrollment for each item of the paid order that has none yet.</summary>
    public virtual async Task<List<ClassEnrollment>> CreateEnrollmentsForPaidOrderAsync(EnrollmentOrder order)
    {
        var created = new List<ClassEnrollment>();
        foreach (var item in order.Items.Where(x => x.EnrollmentId == null))
        {
            var enrollment = new ClassEnrollment(GuidGenerator.Create(), order.TenantId, order.StudentId, order.StudentName, item.ClassId,
                item.ClassName, order.Id, order.OrderNo, item.BillingType, item.Sessions, item.Amount, Clock.Now, order.ValidTo, null);
            await _enrollmentRepository.InsertAsync(enrollment);
            item.SetEnrollment(enrollment.Id);
            created.Add(enrollment);
        }
        return created;
    }
}
