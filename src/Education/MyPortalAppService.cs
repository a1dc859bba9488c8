/*
 * Serves the signed-in parent: every call is scoped by the guardian rows whose UserId matches the
 * current user. GetMyStudentsAsync builds that student list, and most other methods start from it,
 * either narrowing it with ScopeStudents or checking an order against it with EnsureOwnOrder.
 * SubmitLeaveAsync and CancelLeaveAsync check ownership directly against the guardian repository
 * instead. The writes are: submitting or cancelling a leave, binding a code to the current user,
 * asking the selected payment gateway for a payment, and creating a refund that is put under a
 * review ticket whose number is written back onto it. Private mappers turn entities into portal
 * DTOs, computing due amounts, inclusive day counts and order summaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Payments;
using RenraTia.Reviews;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Timing;
using Volo.Abp.Users;

namespace RenraTia.Education;

/// <summary>
/// 家长端接口。所有方法都以当前登录人的 <c>UserId</c> 定位其名下学员，数据范围天然受限。
/// </summary>
[Authorize]
public class MyPortalAppService : RenraTiaAppService, IMyPortalAppService
{
    private readonly IRepository<Guardian, Guid> _guardianRepository;
    private readonly IRepository<Student, Guid> _studentRepository;
    private readonly IRepository<ClassEnrollment, Guid> _enrollmentRepository;
    private readonly IRepository<CourseClass, Guid> _classRepository;
    private readonly IRepository<Lesson, Guid> _lessonRepository;
    private readonly IRepository<LessonReview, Guid> _reviewRepository;
    private readonly IRepository<StudentLeave, Guid> _leaveRepository;
    private readonly IRepository<LeaveApprovalStep, Guid> _leaveStepRepository;
    private readonly IRepository<EnrollmentOrder, Guid> _orderRepository;
    private readonly IRepository<EnrollmentRefund, Guid> _refundRepository;
    /// <summary>
    /// Asked for one gateway per payment request in CreateMyOrderPaymentAsync.
    /// </summary>
    private readonly PaymentGatewaySelector _gatewaySelector;
    /// <summary>
    /// Builds the refund entity that CreateMyRefundAsync then inserts.
    /// </summary>
    private readonly EnrollmentRefundManager _refundManager;
    /// <summary>
    /// Opens the review ticket that a new refund is submitted under.
    /// </summary>
    private readonly ReviewManager _reviewManager;
    /// <summary>
    /// Supplies "now" for the default lesson window and for leave cancellation.
    /// </summary>
    private readonly IClock _clock;

    public MyPortalAppService(
        IRepository<Guardian, Guid> guardianRepository,
        IRepository<Student, Guid> studentRepository,
        IRepository<ClassEnrollment, Guid> enrollmentRepository,
        IRepository<CourseClass, Guid> classRepository,
        IRepository<Lesson, Guid> lessonRepository,
        IRepository<LessonReview, Guid> reviewRepository,
        IRepository<StudentLeave, Guid> leaveRepository,
        IRepository<LeaveApprovalStep, Guid> leaveStepRepository,
        IRepository<EnrollmentOrder, Guid> orderRepository,
        IRepository<EnrollmentRefund, Guid> refundRepository,
        PaymentGatewaySelector gatewaySelector,
        EnrollmentRefundManager refundManager,
        ReviewManager reviewManager,
        IClock clock)
    {
        _guardianRepository = guardianRepository;
        _studentRepository = studentRepository;
        _enrollmentRepository = enrollmentRepository;
        _classRepository = classRepository;
        _lessonRepository = lessonRepository;
        _reviewRepository = reviewRepository;
        _leaveRepository = leaveRepository;
        _leaveStepRepository = leaveStepRepository;
        _orderRepository = orderRepository;
        _refundRepository = refundRepository;
        _gatewaySelector = gatewaySelector;
        _refundManager = refundManager;
        _reviewManager = reviewManager;
        _clock = clock;
    }

    /// <summary>
    /// Loads the guardian rows linking the current user to students and groups them by student.
    /// Each group yields one DTO with that student's distinct non-null relations and every
    /// enrolment of that student, whatever its status. The list is sorted by student name. It is
    /// the scope that the other read methods start from.
    /// </summary>
    public virtual async Task<IReadOnlyList<MyStudentDto>> GetMyStudentsAsync()
    {
        var userId = CurrentUser.GetId();
        var guardians = await _guardianRepository.GetListAsync(x => x.UserId == userId);
        if (guardians.Count == 0)
        {
            // No guardian rows means no bound student, so the method returns before querying
            // students or enrolments.
            return [];
        }

        // Distinct because one parent can hold several guardian rows for the same student, for
        // example under two relations.
        var studentIds = guardians.Select(x => x.StudentId).Distinct().ToList();
        var students = await _studentRepository.GetListAsync(x => studentIds.Contains(x.Id));
        var enrollments = await _enrollmentRepository.GetListAsync(x => studentIds.Contains(x.StudentId));

        return guardians
            .GroupBy(x => x.StudentId)
            .Select(g =>
            {
                // First throws if a guardian row names a student id that the student query did not
                // return.
                var student = students.First(x => x.Id == g.Key);
                return new MyStudentDto
                {
                    StudentId = student.Id,
                    StudentName = student.Name,
                    StudentNo = student.StudentNo,
                    Relations = g.Where(x => x.Relation != null).Select(x => x.Relation!).Distinct().ToList(),
                    Enrollments = enrollments
                        .Where(x => x.StudentId == g.Key)
                        .Select(ToEnrollmentDto)
                        .ToList()
                };
            })
            .OrderBy(x => x.StudentName)
            .ToList();
    }

    /// <summary>
    /// Returns lessons of every class the scoped children are enrolled in, within a date window.
    /// With no input, the window spans 22 calendar days: seven before today, today and fourteen
    /// after. Both ends are cut to the date and included.
    /// </summary>
    public virtual async Task<IReadOnlyList<MyLessonDto>> GetMyLessonsAsync(MyLessonsInput input)
    {
        var myStudents = await GetMyStudentsAsync();
        // A given student id that is not among the parent's children makes ScopeStudents throw
        // NotMyStudent.
        var scoped = ScopeStudents(myStudents, input.StudentId);

        var today = _clock.Now.Date;
        var from = (input.From ?? today.AddDays(-7)).Date;
        var to = (input.To ?? today.AddDays(14)).Date;

        // Class ids come from all enrolments, not only active ones.
        var classIds = scoped
            .SelectMany(s => s.Enrollments)
            .Select(x => x.ClassId)
            .Distinct()
            .ToList();
        // With no enrolled class there is nothing to match, so the lesson query is skipped.
        if (classIds.Count == 0)
        {
            return [];
        }

        var lessons = await _lessonRepository.GetListAsync(x =>
            classIds.Contains(x.ClassId) && x.LessonDate >= from && x.LessonDate <= to);

        // ToDictionary needs unique keys, which holds because GetMyStudentsAsync emits one DTO per
        // student.
        var studentNameById = scoped.ToDictionary(x => x.StudentId, x => x.StudentName);

        // 每个孩子只需要自己名下上的班次，所以按学员再过滤一遍。
        return lessons
            .SelectMany(l => scoped
                .Where(s => s.Enrollments.Any(e => e.ClassId == l.ClassId))
                .Select(s => ToLessonDto(l, s.StudentId, studentNameById[s.StudentId])))
            .OrderBy(x => x.LessonDate)
            .ThenBy(x => x.StartTimeText)
            .ThenBy(x => x.StudentName)
            .ToList();
    }

    /// <summary>
    /// The repository returns every review of the scoped students. Sorting newest first and
    /// Take(50) then run in memory on that full list.
    /// </summary>
    public virtual async Task<IReadOnlyList<MyReviewDto>> GetMyReviewsAsync(MyStudentScopeInput input)
    {
        var myStudents = await GetMyStudentsAsync();
        var scoped = ScopeStudents(myStudents, input.StudentId);
        var studentIds = scoped.Select(x => x.StudentId).ToList();
        if (studentIds.Count == 0)
        {
            return [];
        }

        var reviews = (await _reviewRepository.GetListAsync(x => studentIds.Contains(x.StudentId)))
            .OrderByDescending(x => x.CreationTime)
            .Take(50)
            .ToList();
        // Every review was filtered to these same student ids, so the indexer below finds each
        // name.
        var nameById = scoped.ToDictionary(x => x.StudentId, x => x.StudentName);
        var lessonIds = reviews.Select(x => x.LessonId).Distinct().ToList();
        var lessonDateById = (await _lessonRepository.GetListAsync(x => lessonIds.Contains(x.Id)))
            .ToDictionary(x => x.Id, x => x.LessonDate);
        return reviews.Select(x => new MyReviewDto
        {
            ReviewId = x.Id,
            StudentId = x.StudentId,
            StudentName = nameById[x.StudentId],
            LessonNo = x.LessonNo,
            ClassId = x.ClassId,
            ClassName = x.ClassName,
            LessonDate = lessonDateById.GetValueOrDefault(x.LessonId, x.CreationTime),
            Rating = x.Rating,
            Content = x.Content,
            ReviewerUserName = x.ReviewerUserName,
            CreationTime = x.CreationTime
        }).ToList();
    }

    /// <summary>
    /// Returns up to 50 newest leaves of the scoped children, each with the name of its current
    /// approval step. Steps for all leaves are fetched in one query and grouped by leave id.
    /// </summary>
    public virtual async Task<IReadOnlyList<MyLeaveDto>> GetMyLeavesAsync(MyStudentScopeInput input)
    {
        var myStudents = await GetMyStudentsAsync();
        var scoped = ScopeStudents(myStudents, input.StudentId);
        var studentIds = scoped.Select(x => x.StudentId).ToList();
        if (studentIds.Count == 0)
        {
            return [];
        }

        var leaves = (await _leaveRepository.GetListAsync(x => studentIds.Contains(x.StudentId)))
            .OrderByDescending(x => x.CreationTime)
            .Take(50)
            .ToList();
        var nameById = scoped.ToDictionary(x => x.StudentId, x => x.StudentName);
        var leaveIds = leaves.Select(x => x.Id).ToList();
        // When there are no leaves, the step query is skipped and an empty collection stands in.
        var steps = leaveIds.Count == 0
            ? []
            : await _leaveStepRepository.GetListAsync(x => leaveIds.Contains(x.LeaveId));
        var stepsByLeave = steps.GroupBy(x => x.LeaveId).ToDictionary(g => g.Key, g => g.ToList());

        return leaves.Select(x =>
        {
            // A leave without step rows leaves leaveSteps null, so current and CurrentStepName end
            // up null.
            stepsByLeave.TryGetValue(x.Id, out var leaveSteps);
            var current = leaveSteps?.FirstOrDefault(s => s.StepIndex == x.CurrentStepIndex);
            // Days counts both ends: a leave from day 3 to day 5 gives 2 + 1 = 3. SubmittedByMe
            // uses the same creator test that CancelLeaveAsync enforces. A leave with no CreatorId
            // is never marked as the user's.
            return new MyLeaveDto
            {
                LeaveId = x.Id,
                StudentId = x.StudentId,
                StudentName = nameById[x.StudentId],
                ClassId = x.ClassId,
                ClassName = x.ClassName,
                FromDate = x.FromDate,
                ToDate = x.ToDate,
                Days = (x.ToDate.Date - x.FromDate.Date).Days + 1,
                Reason = x.Reason,
                Status = (int)x.Status,
                ApproverUserName = x.ApproverUserName,
                ApproverRemark = x.ApproverRemark,
                CurrentStepIndex = x.CurrentStepIndex,
                TotalSteps = x.TotalSteps,
                CurrentStepName = current?.StepName,
                SubmittedByMe = x.CreatorId.HasValue && x.CreatorId.Value == CurrentUser.GetId()
            };
        }).ToList();
    }

    /// <summary>
    /// Covers all bound children, with no student filter. Items are eager-loaded. Ordering and
    /// Take(50) are part of the query executed through AsyncExecuter.
    /// </summary>
    public virtual async Task<IReadOnlyList<MyOrderDto>> GetMyOrdersAsync()
    {
        var myStudents = await GetMyStudentsAsync();
        var studentIds = myStudents.Select(x => x.StudentId).ToList();
        if (studentIds.Count == 0)
        {
            return [];
        }

        var query = (await _orderRepository.WithDetailsAsync(x => x.Items))
                .Where(x => studentIds.Contains(x.StudentId))
                .OrderByDescending(x => x.CreationTime)
                .Take(50);

        var orders = await AsyncExecuter.ToListAsync(query);
        // If a student id is missing from the parent's list, the name stored on the order is used
        // instead.
        var nameById = myStudents.ToDictionary(x => x.StudentId, x => x.StudentName);
        // Summary joins items with the full-width semicolon. Each item shows its session count if
        // positive, otherwise the top-up amount for TopUp, otherwise the month-card text. For
        // example, 10 sessions and a 500.50 top-up give "A × 10 课次；B × 充值 500.5 元". Only Draft and
        // PartiallyPaid orders owe money: payable 1200 minus paid 450.005 rounds away from zero to
        // 750.00. Every other status shows 0.
        return orders.Select(x => new MyOrderDto
        {
            Id = x.Id,
            OrderNo = x.OrderNo,
            StudentId = x.StudentId,
            StudentName = nameById.GetValueOrDefault(x.StudentId, x.StudentName),
            Summary = string.Join("；", x.Items.Select(i =>
                i.ClassName + " × " + (i.Sessions > 0
                    ? $"{i.Sessions} 课次"
                    : i.BillingType == CourseBillingType.TopUp
                        ? $"充值 {i.Amount:0.##} 元"
                        : "月卡"))),
            PayableAmount = x.PayableAmount,
            PaidAmount = x.PaidAmount,
            DueAmount = x.Status is EnrollmentOrderStatus.Draft or EnrollmentOrderStatus.PartiallyPaid
                ? Math.Round(x.PayableAmount - x.PaidAmount, 2, MidpointRounding.AwayFromZero)
                : 0m,
            Status = (int)x.Status,
            ClassName = x.Items.FirstOrDefault()?.ClassName,
            CreationTime = x.CreationTime,
            PaidTime = x.PaidTime
        }).ToList();
    }

    /// <summary>
    /// Checks run in this order: ownership, non-blank reason, date order, length. Only then are the
    /// student, the class and an active enrolment loaded.
    /// </summary>
    public virtual async Task<MyLeaveDto> SubmitLeaveAsync(MySubmitLeaveInput input)
    {
        await EnsureOwnStudentAsync(input.StudentId);

        if (input.Reason.IsNullOrWhiteSpace())
        {
            throw new BusinessException("RenraTia:Education:LeaveReasonRequired");
        }

        // Only an end before the start is rejected, so a same-day leave is allowed.
        if (input.ToDate.Date < input.FromDate.Date)
        {
            throw new BusinessException("RenraTia:Education:LeaveRangeInvalid");
        }

        // Both ends count, so 90 days is the longest range accepted. Day 1 to day 90 gives 89 + 1
        // = 90 and passes; day 1 to day 91 gives 91 and is rejected.
        const int maxDays = 90;
        if ((input.ToDate.Date - input.FromDate.Date).TotalDays + 1 > maxDays)
        {
            throw new BusinessException("RenraTia:Education:LeaveRangeTooLong")
                .WithData("max", maxDays);
        }

        // GetAsync throws when the student or class id does not exist.
        var student = await _studentRepository.GetAsync(input.StudentId);
        var courseClass = await _classRepository.GetAsync(input.ClassId);
        // Several enrolments may exist for this student and class; only an Active one qualifies.
        // The error carries both names for the message.
        var enrollment = (await _enrollmentRepository.GetListAsync(x => x.StudentId == input.StudentId && x.ClassId == input.ClassId))
            .FirstOrDefault(x => x.Status == EnrollmentStatus.Active)
            ?? throw new BusinessException("RenraTia:Education:LeaveStudentNotEnrolled")
                .WithData("studentName", student.Name)
                .WithData("className", courseClass.Name);

        // The reason is stored trimmed, and the tenant comes from the current tenant.
        var leave = new StudentLeave(
            GuidGenerator.Create(),
            CurrentTenant.Id,
            student.Id, student.Name,
            courseClass.Id, courseClass.Name,
            enrollment.Id,
            input.FromDate, input.ToDate,
            input.Reason.Trim());
        await _leaveRepository.InsertAsync(leave);

        // ToMyLeaveDto leaves the step fields and SubmittedByMe unset, unlike the list built by
        // GetMyLeavesAsync.
        return ToMyLeaveDto(leave);
    }

    /// <summary>
    /// GetAsync throws if the leave id does not exist. A leave whose CreatorId is null can never
    /// match the current user, so it cannot be cancelled here. Which statuses may be cancelled is
    /// decided by StudentLeave.Cancel.
    /// </summary>
    public virtual async Task<MyLeaveDto> CancelLeaveAsync(Guid leaveId)
    {
        var leave = await _leaveRepository.GetAsync(leaveId);
        // 先确认孩子是名下的，再确认请假单是本人提交的。
        await EnsureOwnStudentAsync(leave.StudentId);
        if (leave.CreatorId != CurrentUser.GetId())
        {
            throw new BusinessException("RenraTia:Portal:LeaveNotMine");
        }

        leave.Cancel(_clock.Now);
        // Cancel only changes the loaded entity; this update persists it.
        await _leaveRepository.UpdateAsync(leave);

        return ToMyLeaveDto(leave);
    }

    /// <summary>
    /// Looks up the first guardian row whose code equals the trimmed input and binds it to the
    /// current user. Any check on existing bindings sits in Guardian.Bind. The refreshed student
    /// list is returned so the new child shows at once.
    /// </summary>
    public virtual async Task<IReadOnlyList<MyStudentDto>> BindAsync(MyBindInput input)
    {
        // A blank code fails with the same error as an unknown code.
        if (input.BindCode.IsNullOrWhiteSpace())
        {
            throw new BusinessException("RenraTia:Portal:BindCodeInvalid");
        }

        var userId = CurrentUser.GetId();
        var guardian = (await _guardianRepository.GetListAsync(x => x.BindCode == input.BindCode.Trim()))
            .FirstOrDefault()
            ?? throw new BusinessException("RenraTia:Portal:BindCodeInvalid");

        guardian.Bind(userId, input.BindCode);
        await _guardianRepository.UpdateAsync(guardian, autoSave: true);

        return await GetMyStudentsAsync();
    }

    /// <summary>
    /// Loads the order with its items and payments, then checks ownership. A missing order and
    /// another family's order both raise NotMyStudent.
    /// </summary>
    public virtual async Task<MyOrderDetailDto> GetMyOrderDetailAsync(Guid orderId)
    {
        var myStudents = await GetMyStudentsAsync();
        var query = (await _orderRepository.WithDetailsAsync(x => x.Items, x => x.Payments))
            .Where(x => x.Id == orderId);
        var order = (await AsyncExecuter.ToListAsync(query)).FirstOrDefault()
            ?? throw new BusinessException("RenraTia:Portal:NotMyStudent");

        EnsureOwnOrder(myStudents, order);
        return ToMyOrderDetail(order);
    }

    /// <summary>
    /// Loads the order with items and payments, then checks ownership, then whether the order can
    /// be paid. Only then is a gateway asked to create the payment for the requested scene.
    /// </summary>
    public virtual async Task<MyOrderPaymentDto> CreateMyOrderPaymentAsync(Guid orderId, PaymentScene scene)
    {
        var myStudents = await GetMyStudentsAsync();
        var query = (await _orderRepository.WithDetailsAsync(x => x.Items, x => x.Payments))
            .Where(x => x.Id == orderId);
        var order = (await AsyncExecuter.ToListAsync(query)).FirstOrDefault()
            ?? throw new BusinessException("RenraTia:Portal:NotMyStudent");

        // 先确认订单确实属于当前家长，再放行组单；不属于则报“非本人学员”而不是“单据状态不对”。
        EnsureOwnOrder(myStudents, order);

        if (!order.IsPayable)
        {
            throw new BusinessException("RenraTia:Education:OrderNotPayable")
                .WithData("orderNo", order.OrderNo)
                .WithData("status", order.Status.ToString());
        }

        // The gateway is resolved per call, so the selector decides which provider handles each
        // payment.
        var gateway = _gatewaySelector.Get();
        var result = await gateway.CreateAsync(order, scene);

        // DueAmount is payable minus paid, rounded away from zero to two decimals. ExpireTime
        // takes the gateway's expiry and falls back to the order's own.
        return new MyOrderPaymentDto
        {
            OrderId = order.Id,
            OrderNo = order.OrderNo,
            Provider = result.Provider,
            CodeUrl = result.CodeUrl,
            PayUrl = result.PayUrl,
            DueAmount = Math.Round(order.PayableAmount - order.PaidAmount, 2, MidpointRounding.AwayFromZero),
            ExpireTime = result.ExpireTime ?? order.ExpireTime
        };
    }

    /// <summary>
    /// Refundable amount is paid minus already refunded: paid 1000 and refunded 300 give 700.00.
    /// Remaining sessions are counted only on fully paid orders.
    /// </summary>
    public virtual async Task<MyRefundableOrderDto> GetMyRefundableOrderAsync(Guid orderId)
    {
        var myStudents = await GetMyStudentsAsync();
        var query = (await _orderRepository.WithDetailsAsync(x => x.Items))
            .Where(x => x.Id == orderId);
        var order = (await AsyncExecuter.ToListAsync(query)).FirstOrDefault()
            ?? throw new BusinessException("RenraTia:Portal:NotMyStudent");

        EnsureOwnOrder(myStudents, order);

        var remainingSessions = 0;
        if (order.IsFullyPaid)
        {
            // Enrolments are matched by order id, so only those created from this order count.
            var enrollments = await _enrollmentRepository.GetListAsync(x => x.OrderId == order.Id);
            // Only McPrepaid and McPostpaid enrolments carry a session balance. Negative balances
            // count as zero, so 5, -2 and 3 sum to 8.
            remainingSessions = enrollments
                .Where(x => x.BillingType is CourseBillingType.McPrepaid or CourseBillingType.McPostpaid)
                .Sum(x => Math.Max(0, x.RemainingSessions));
        }

        return new MyRefundableOrderDto
        {
            OrderId = order.Id,
            OrderNo = order.OrderNo,
            StudentName = order.StudentName,
            PaidAmount = order.PaidAmount,
            RefundedAmount = order.RefundedAmount,
            RefundableAmount = Math.Round(order.PaidAmount - order.RefundedAmount, 2, MidpointRounding.AwayFromZero),
            RemainingSessions = remainingSessions
        };
    }

    /// <summary>
    /// After ownership passes, the refund manager builds the refund from the mode, amount, sessions
    /// and reason. It is then inserted before the review ticket is opened, because the ticket
    /// references its RefundNo. The second update persists the ticket number set by MarkSubmitted.
    /// </summary>
    public virtual async Task<MyRefundDto> CreateMyRefundAsync(Guid orderId, MyCreateRefundInput input)
    {
        var myStudents = await GetMyStudentsAsync();
        var query = (await _orderRepository.WithDetailsAsync(x => x.Items))
            .Where(x => x.Id == orderId);
        var order = (await AsyncExecuter.ToListAsync(query)).FirstOrDefault()
            ?? throw new BusinessException("RenraTia:Portal:NotMyStudent");

        // 不属于当前登录家长名下的学员订单，直接拒绝，避免越权申请他人退款。
        EnsureOwnOrder(myStudents, order);

        var refund = await _refundManager.CreateRefundAsync(
            CurrentTenant.Id,
            order.Id,
            input.Mode,
            input.Amount,
            input.Sessions,
            input.Reason,
            CurrentUser.Id,
            CurrentUser.UserName);

        await _refundRepository.InsertAsync(refund, autoSave: true);

        // 为该退款自动发起一张审核单，并回填单号。
        var ticket = await _reviewManager.CreateAsync(
            CurrentTenant.Id,
            "EnrollmentRefund",
            refund.RefundNo,
            CurrentUser.GetId(),
            CurrentUser.UserName ?? CurrentUser.GetId().ToString("N"),
            [(null, null)]);

        refund.MarkSubmitted(ticket.TicketNo);
        await _refundRepository.UpdateAsync(refund);

        return new MyRefundDto
        {
            Id = refund.Id,
            RefundNo = refund.RefundNo,
            OrderId = refund.OrderId,
            OrderNo = order.OrderNo,
            Amount = refund.Amount,
            SessionsToRevoke = refund.SessionsToRevoke,
            Reason = refund.Reason,
            Status = refund.Status,
            ReviewTicketNo = refund.ReviewTicketNo
        };
    }

    /// <summary>
    /// Checks the order's student against the already-built student list, with no extra query.
    /// </summary>
    private static void EnsureOwnOrder(IReadOnlyList<MyStudentDto> myStudents, EnrollmentOrder order)
    {
        if (!myStudents.Any(x => x.StudentId == order.StudentId))
        {
            throw new BusinessException("RenraTia:Portal:NotMyStudent");
        }
    }

    /// <summary>
    /// Applies the same summary and due-amount rules as GetMyOrdersAsync. The student name always
    /// comes from the order, and PayMethod is its int value or null.
    /// </summary>
    private static MyOrderDetailDto ToMyOrderDetail(EnrollmentOrder x)
    {
        return new MyOrderDetailDto
        {
            Id = x.Id,
            OrderNo = x.OrderNo,
            StudentId = x.StudentId,
            StudentName = x.StudentName,
            Summary = string.Join("；", x.Items.Select(i =>
                i.ClassName + " × " + (i.Sessions > 0
                    ? $"{i.Sessions} 课次"
                    : i.BillingType == CourseBillingType.TopUp
                        ? $"充值 {i.Amount:0.##} 元"
                        : "月卡"))),
            PayableAmount = x.PayableAmount,
            PaidAmount = x.PaidAmount,
            DueAmount = x.Status is EnrollmentOrderStatus.Draft or EnrollmentOrderStatus.PartiallyPaid
                ? Math.Round(x.PayableAmount - x.PaidAmount, 2, MidpointRounding.AwayFromZero)
                : 0m,
            Status = (int)x.Status,
            PayMethod = x.PayMethod.HasValue ? (int)x.PayMethod.Value : null,
            ExpireTime = x.ExpireTime,
            PaidTime = x.PaidTime,
            CreationTime = x.CreationTime
        };
    }

    /// <summary>传了 studentId 就只取该孩子（且必须是自己的），否则返回全部。</summary>
    private List<MyStudentDto> ScopeStudents(IReadOnlyList<MyStudentDto> myStudents, Guid? studentId)
    {
        if (!studentId.HasValue)
        {
            // Either branch returns a new list, never the caller's.
            return myStudents.ToList();
        }

        var student = myStudents.FirstOrDefault(x => x.StudentId == studentId.Value)
            ?? throw new BusinessException("RenraTia:Portal:NotMyStudent");
        return [student];
    }

    /// <summary>
    /// Queries the guardian repository directly instead of building the whole student list. Used
    /// before writing or cancelling a leave.
    /// </summary>
    private async Task EnsureOwnStudentAsync(Guid studentId)
    {
        var userId = CurrentUser.GetId();
        var own = await _guardianRepository.AnyAsync(x => x.UserId == userId && x.StudentId == studentId);
        if (!own)
        {
            throw new BusinessException("RenraTia:Portal:NotMyStudent");
        }
    }

    private static MyEnrollmentDto ToEnrollmentDto(ClassEnrollment x)
    {
        // Sessions are shown only for McPrepaid and McPostpaid, and the amount only for TopUp.
        // Every other billing type gets null for both, so the client can tell which balance
        // applies.
        var hasQuota = x.BillingType is CourseBillingType.McPrepaid or CourseBillingType.McPostpaid;
        return new MyEnrollmentDto
        {
            EnrollmentId = x.Id,
            ClassId = x.ClassId,
            ClassName = x.ClassName,
            BillingType = (int)x.BillingType,
            RemainingSessions = hasQuota ? x.RemainingSessions : null,
            RemainingAmount = x.BillingType == CourseBillingType.TopUp ? x.RemainingAmount : null,
            Status = (int)x.Status
        };
    }

    /// <summary>
    /// The same lesson is mapped once per enrolled child, with that child's id and name. Times use
    /// the 24-hour HH:mm format.
    /// </summary>
    private static MyLessonDto ToLessonDto(Lesson x, Guid studentId, string studentName)
    {
        return new MyLessonDto
        {
            LessonId = x.Id,
            LessonNo = x.LessonNo,
            StudentId = studentId,
            StudentName = studentName,
            ClassId = x.ClassId,
            ClassName = x.ClassName,
            CourseName = x.CourseName,
            TeacherName = x.TeacherName,
            ClassroomName = x.ClassroomName,
            LessonDate = x.LessonDate,
            StartTimeText = x.StartTime.ToString("HH:mm"),
            EndTimeText = x.EndTime.ToString("HH:mm"),
            Status = (int)x.Status,
            IsMakeup = x.IsMakeup
        };
    }

    /// <summary>
    /// Fills only what the leave entity itself carries. CurrentStepIndex, TotalSteps,
    /// CurrentStepName and SubmittedByMe keep their defaults.
    /// </summary>
    private static MyLeaveDto ToMyLeaveDto(StudentLeave x)
    {
        return new MyLeaveDto
        {
            LeaveId = x.Id,
            StudentId = x.StudentId,
            StudentName = x.StudentName,
            ClassId = x.ClassId,
            ClassName = x.ClassName,
            FromDate = x.FromDate,
            ToDate = x.ToDate,
            Days = (x.ToDate.Date - x.FromDate.Date).Days + 1,
            Reason = x.Reason,
            Status = (int)x.Status,
            ApproverUserName = x.ApproverUserName,
            ApproverRemark = x.ApproverRemark
        };
    }
}
