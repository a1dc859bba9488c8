/*
 * Handles the front-desk side of class enrollments: it lists enrollments, signs a student up for a
 * class, and moves existing enrollments between states. A sign-up first checks the class, course,
 * seat count and duplicates, then has EnrollmentOrderManager build an order. That order is paid in
 * full in cash right away and saved, and the manager then turns the paid order into
 * ClassEnrollment rows. Suspend, resume, withdraw and complete each load one enrollment, call the
 * matching entity method, and save it. Every read and write goes through ToDto, which fills
 * student and class numbers only when a caller supplies them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using RenraTia.Permissions;

namespace RenraTia.Education;

/// <summary>Enrollment / class roster（报名 → 创建 EnrollmentOrder → 收款后落 ClassEnrollment）。</summary>
public class EnrollmentAppService : RenraTiaAppService, IEnrollmentAppService
{
    private readonly IRepository<ClassEnrollment, Guid> _enrollmentRepository;
    private readonly IRepository<Student, Guid> _studentRepository;
    private readonly IRepository<CourseClass, Guid> _classRepository;
    private readonly IRepository<Course, Guid> _courseRepository;
    private readonly IRepository<EnrollmentOrder, Guid> _orderRepository;
    /// <summary>
    /// Counts seats, detects duplicates, builds orders and creates enrollments from paid orders;
    /// this service only sequences those calls.
    /// </summary>
    private readonly EnrollmentOrderManager _orderManager;

    public EnrollmentAppService(
        IRepository<ClassEnrollment, Guid> enrollmentRepository,
        IRepository<Student, Guid> studentRepository,
        IRepository<CourseClass, Guid> classRepository,
        IRepository<Course, Guid> courseRepository,
        IRepository<EnrollmentOrder, Guid> orderRepository,
        EnrollmentOrderManager orderManager)
    {
        _enrollmentRepository = enrollmentRepository;
        _studentRepository = studentRepository;
        _classRepository = classRepository;
        _courseRepository = courseRepository;
        _orderRepository = orderRepository;
        _orderManager = orderManager;
    }

    [Authorize(RenraTiaPermissions.Enrollments.Default)]
    public virtual async Task<Volo.Abp.Application.Dtos.PagedResultDto<EnrollmentDto>> GetListAsync(GetEnrollmentsInput input)
    {
        // Each filter is applied only when its value is present, and the filters are combined with
        // AND, so an empty input matches every enrollment.
        var queryable = await _enrollmentRepository.GetQueryableAsync();
        if (input.StudentId.HasValue) queryable = queryable.Where(x => x.StudentId == input.StudentId.Value);
        if (input.ClassId.HasValue) queryable = queryable.Where(x => x.ClassId == input.ClassId.Value);
        if (input.Status.HasValue) queryable = queryable.Where(x => x.Status == input.Status.Value);

        // The count runs before paging, so the total covers all matches and not just the current
        // page.
        var totalCount = await AsyncExecuter.CountAsync(queryable);
        // Sorted newest first; for example, SkipCount 20 with MaxResultCount 10 returns the 21st
        // to 30th newest.
        var items = await AsyncExecuter.ToListAsync(queryable.OrderByDescending(x => x.CreationTime).Skip(input.SkipCount).Take(input.MaxResultCount));
        var studentIds = items.Select(x => x.StudentId).Distinct().ToList();
        var classIds = items.Select(x => x.ClassId).Distinct().ToList();
        // Numbers are looked up only for the ids on this page, with one query for students and one
        // for classes, not one query per row.
        var studentNoMap = (await AsyncExecuter.ToListAsync((await _studentRepository.GetQueryableAsync()).Where(s => studentIds.Contains(s.Id)).Select(s => new { s.Id, s.StudentNo })))
            .ToDictionary(x => x.Id, x => x.StudentNo);
        var classNoMap = (await AsyncExecuter.ToListAsync((await _classRepository.GetQueryableAsync()).Where(c => classIds.Contains(c.Id)).Select(c => new { c.Id, c.ClassNo })))
            .ToDictionary(x => x.Id, x => x.ClassNo);
        // GetValueOrDefault leaves StudentNo or ClassNo null when the matching student or class
        // row is not found.
        return new Volo.Abp.Application.Dtos.PagedResultDto<EnrollmentDto>(totalCount, items.Select(x => ToDto(x,
            studentNoMap.GetValueOrDefault(x.StudentId), classNoMap.GetValueOrDefault(x.ClassId))).ToList());
    }

    [Authorize(RenraTiaPermissions.Enrollments.Default)]
    public virtual async Task<EnrollmentDto> GetAsync(Guid id) => ToDto(await _enrollmentRepository.GetAsync(id));

    [Authorize(RenraTiaPermissions.Enrollments.Enroll)]
    public virtual async Task<EnrollmentDto> EnrollAsync(Guid classId, Guid studentId, EnrollInput input)
    {
        var courseClass = await _classRepository.GetAsync(classId);
        if (courseClass.Status == ClassStatus.Closed)
        {
            throw new Volo.Abp.UserFriendlyException(L["Enrollments:ClassClosed"]);
        }

        var course = await _courseRepository.GetAsync(courseClass.CourseId);
        if (!course.IsEnabled)
        {
            throw new Volo.Abp.UserFriendlyException(L["Enrollments:CourseDisabled"]);
        }

        var student = await _studentRepository.GetAsync(studentId);

        // The class is refused once occupied seats reach capacity, so with a capacity of 20, the
        // 20th seat is allowed and the 21st request fails. The limit is put into the message's
        // {capacity} placeholder.
        if (await _orderManager.CountOccupiedSeatsAsync(classId) >= courseClass.Capacity)
        {
            throw new Volo.Abp.UserFriendlyException(L["Enrollments:ClassFull"].Value.Replace("{capacity}", courseClass.Capacity.ToString()));
        }

        if (await _orderManager.HasBlockingEnrollmentOrOrderAsync(studentId, classId))
        {
            throw new Volo.Abp.UserFriendlyException(L["Enrollments:AlreadyEnrolled"]);
        }

        // The same local timestamp is used for validity, order expiry and pay time.
        var now = DateTime.Now;
        // An explicit ValidTo wins. Otherwise the course's ValidityDays counts forward from now,
        // so 90 days gives now plus 90 days. Without either, validTo stays null.
        var validTo = input.ValidTo ?? (course.ValidityDays.HasValue ? now.AddDays(course.ValidityDays.Value) : (DateTime?)null);
        var remarkParts = new List<string>();
        // The receipt number and the free remark are joined with a full-width semicolon, and the
        // remark is null when both are blank.
        if (!string.IsNullOrWhiteSpace(input.OrderNo)) remarkParts.Add($"收据号 {input.OrderNo}");
        if (!string.IsNullOrWhiteSpace(input.Remark)) remarkParts.Add(input.Remark!);

        // A counter sign-up always drafts exactly one item, for the requested class.
        var items = new List<EnrollmentOrderItemDraft>
        {
            new(classId, input.PurchasedSessions, input.PurchasedAmount)
        };
        // The order records a null operatorUserId, while the payment below records the current
        // user.
        var order = await _orderManager.CreateOrderAsync(
            CurrentTenant.Id,
            studentId,
            student.Name,
            EnrollmentOrderSource.StaffCounter,
            operatorUserId: null,
            items: items,
            expireAt: now.AddMinutes(30),
            validTo: validTo,
            remark: remarkParts.Count > 0 ? string.Join("；", remarkParts) : null);

        // Pays the whole PayableAmount in cash in one go. The result tells whether this payment
        // brought the order to the paid state.
        var becamePaid = order.AddPayment(
            GuidGenerator.Create(),
            order.PayableAmount,
            EnrollmentPayMethod.Cash,
            voucherNo: null,
            operatorUserId: CurrentUser.Id,
            operatorName: CurrentUser.UserName,
            payTime: now);

        // The order is saved with autoSave before the paid check, so it is written before
        // enrollments are created from it.
        await _orderRepository.InsertAsync(order, autoSave: true);

        if (!becamePaid)
        {
            throw new Volo.Abp.UserFriendlyException(L["Enrollments:OrderNotFullyPaid"]);
        }

        // A paid order can create several enrollments, but only the one for the requested class is
        // returned. If none matches, a BusinessException carries the order number.
        var created = await _orderManager.CreateEnrollmentsForPaidOrderAsync(order);
        return ToDto(created.FirstOrDefault(x => x.ClassId == classId) ?? throw new Volo.Abp.BusinessException("RenraTia:Education:EnrollmentNotCreated").WithData("orderNo", order.OrderNo), student.StudentNo, courseClass.ClassNo);
    }

    [Authorize(RenraTiaPermissions.Enrollments.Edit)]
    public virtual async Task<EnrollmentDto> SuspendAsync(Guid id)
    {
        var e = await _enrollmentRepository.GetAsync(id);
        // Whether a suspend is allowed from the current status is decided inside the entity.
        e.Suspend();
        await _enrollmentRepository.UpdateAsync(e);
        return ToDto(e);
    }

    [Authorize(RenraTiaPermissions.Enrollments.Edit)]
    public virtual async Task<EnrollmentDto> ResumeAsync(Guid id)
    {
        var e = await _enrollmentRepository.GetAsync(id);
        // 班级已关闭时不允许恢复上课
        var cls = await _classRepository.GetAsync(e.ClassId);
        // Only resuming checks the class status; suspend, withdraw and complete proceed even when
        // the class is closed.
        if (cls.Status == ClassStatus.Closed)
        {
            throw new Volo.Abp.UserFriendlyException(L["Enrollments:ClassClosed"]);
        }
        e.Resume();
        await _enrollmentRepository.UpdateAsync(e);
        return ToDto(e);
    }

    [Authorize(RenraTiaPermissions.Enrollments.Edit)]
    public virtual async Task<EnrollmentDto> WithdrawAsync(Guid id)
    {
        var e = await _enrollmentRepository.GetAsync(id);
        // Status rules for withdrawing are enforced by the entity itself.
        e.Withdraw();
        await _enrollmentRepository.UpdateAsync(e);
        return ToDto(e);
    }

    [Authorize(RenraTiaPermissions.Enrollments.Edit)]
    public virtual async Task<EnrollmentDto> CompleteAsync(Guid id)
    {
        var e = await _enrollmentRepository.GetAsync(id);
        // Status rules for completing are enforced by the entity itself.
        e.Complete();
        await _enrollmentRepository.UpdateAsync(e);
        return ToDto(e);
    }

    /// <summary>
    /// Copies entity fields one to one. StudentNo and ClassNo come from the optional arguments and
    /// default to null.
    /// </summary>
    private static EnrollmentDto ToDto(ClassEnrollment x, string? studentNo = null, string? classNo = null) => new()
    {
        Id = x.Id,
        TenantId = x.TenantId,
        StudentId = x.StudentId,
        StudentName = x.StudentName,
        StudentNo = studentNo,
        ClassId = x.ClassId,
        ClassName = x.ClassName,
        ClassNo = classNo,
        BillingType = x.BillingType,
        PurchasedSessions = x.PurchasedSessions,
        RemainingSessions = x.RemainingSessions,
        PurchasedAmount = x.PurchasedAmount,
        RemainingAmount = x.RemainingAmount,
        ValidFrom = x.ValidFrom,
        ValidTo = x.ValidTo,
        Status = x.Status,
        OrderNo = x.OrderNo,
        ExitTime = x.ExitTime,
        Remark = x.Remark,
        CreationTime = x.CreationTime
    };
}
