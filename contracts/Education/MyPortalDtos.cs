/*
 * DTOs and app service interface of the parent portal: the signed-in guardian's children, their
 * lessons, reviews, leaves and orders, binding a child, paying and refunding an order.
 */
using RenraTia.Payments;
using Volo.Abp.Application.Services;

namespace RenraTia.Education;

/// <summary>
/// BillingType and Status are plain ints here, not the enum types used on the staff-side DTOs.
/// RemainingSessions and RemainingAmount are both nullable.
/// </summary>
public class MyEnrollmentDto
{
    public Guid EnrollmentId { get; set; }
    public Guid ClassId { get; set; }
    public string ClassName { get; set; } = null!;
    public int BillingType { get; set; }
    public int? RemainingSessions { get; set; }
    public decimal? RemainingAmount { get; set; }
    public int Status { get; set; }
}

/// <summary>
/// Relations is a list of strings, so one child can carry more than one relation entry. Enrollments
/// starts as an empty list.
/// </summary>
public class MyStudentDto
{
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = null!;
    public string StudentNo { get; set; } = null!;
    public List<string> Relations { get; set; } = [];
    public List<MyEnrollmentDto> Enrollments { get; set; } = [];
}

/// <summary>
/// StudentId is nullable, so a call can leave the child unset. MyLessonsInput extends this class
/// with a date range, while GetMyReviewsAsync and GetMyLeavesAsync take it as is.
/// </summary>
public class MyStudentScopeInput
{
    public Guid? StudentId { get; set; }
}

public class MyLessonsInput : MyStudentScopeInput
{
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
}

/// <summary>
/// Status is a plain int, and TeacherName and ClassroomName are nullable. As on the teacher and
/// review DTOs, start and end times come as text.
/// </summary>
public class MyLessonDto
{
    public Guid LessonId { get; set; }
    public string LessonNo { get; set; } = null!;
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = null!;
    public Guid ClassId { get; set; }
    public string ClassName { get; set; } = null!;
    public string CourseName { get; set; } = null!;
    public string? TeacherName { get; set; }
    public string? ClassroomName { get; set; }
    public DateTime LessonDate { get; set; }
    public string StartTimeText { get; set; } = null!;
    public string EndTimeText { get; set; } = null!;
    public int Status { get; set; }
    public bool IsMakeup { get; set; }
}

/// <summary>
/// One review as the portal lists it, carrying the lesson number, date and class next to the
/// rating, content and reviewer name.
/// </summary>
public class MyReviewDto
{
    public Guid ReviewId { get; set; }
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = null!;
    public string LessonNo { get; set; } = null!;
    public Guid ClassId { get; set; }
    public string ClassName { get; set; } = null!;
    public DateTime LessonDate { get; set; }
    public int Rating { get; set; }
    public string Content { get; set; } = null!;
    public string ReviewerUserName { get; set; } = null!;
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Carries approval progress as CurrentStepIndex, TotalSteps and a nullable CurrentStepName, the
/// same trio as on StudentLeaveDto, plus the SubmittedByMe flag. Status is a plain int.
/// </summary>
public class MyLeaveDto
{
    public Guid LeaveId { get; set; }
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = null!;
    public Guid ClassId { get; set; }
    public string ClassName { get; set; } = null!;
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public int Days { get; set; }
    public string Reason { get; set; } = null!;
    public int Status { get; set; }
    public string? ApproverUserName { get; set; }
    public string? ApproverRemark { get; set; }
    public int CurrentStepIndex { get; set; }
    public int TotalSteps { get; set; }
    public string? CurrentStepName { get; set; }
    public bool SubmittedByMe { get; set; }
}

/// <summary>
/// Status is a plain int. ClassName and PaidTime are nullable.
/// </summary>
public class MyOrderDto
{
    public Guid Id { get; set; }
    public string OrderNo { get; set; } = null!;
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = null!;
    public string Summary { get; set; } = null!;
    public decimal PayableAmount { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal DueAmount { get; set; }
    public int Status { get; set; }
    public string? ClassName { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime? PaidTime { get; set; }
}

/// <summary>
/// Unlike MyOrderDto, this carries PayMethod as a nullable int and an ExpireTime, and it has no
/// ClassName.
/// </summary>
public class MyOrderDetailDto
{
    public Guid Id { get; set; }
    public string OrderNo { get; set; } = null!;
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = null!;
    public string Summary { get; set; } = null!;
    public decimal PayableAmount { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal DueAmount { get; set; }
    public int Status { get; set; }
    public int? PayMethod { get; set; }
    public DateTime? ExpireTime { get; set; }
    public DateTime? PaidTime { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Carries the same fields as the staff-side CreateUpdateStudentLeaveInput.
/// </summary>
public class MySubmitLeaveInput
{
    public Guid StudentId { get; set; }
    public Guid ClassId { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public string Reason { get; set; } = null!;
}

/// <summary>
/// Input of BindAsync, which answers with a list of MyStudentDto rather than a single child.
/// </summary>
public class MyBindInput
{
    public string BindCode { get; set; } = null!;
}

/// <summary>
/// Result of CreateMyOrderPaymentAsync. Provider is a non-null string, while CodeUrl and PayUrl are
/// both nullable, so a caller must handle either one being absent.
/// </summary>
public class MyOrderPaymentDto
{
    public Guid OrderId { get; set; }
    public string OrderNo { get; set; } = null!;
    public string Provider { get; set; } = null!;
    public string? CodeUrl { get; set; }
    public string? PayUrl { get; set; }
    public decimal DueAmount { get; set; }
    public DateTime? ExpireTime { get; set; }
}

/// <summary>
/// RefundableAmount sits beside PaidAmount and RefundedAmount. RemainingSessions is a non-nullable
/// int here, unlike on MyEnrollmentDto.
/// </summary>
public class MyRefundableOrderDto
{
    public Guid OrderId { get; set; }
    public string OrderNo { get; set; } = null!;
    public string StudentName { get; set; } = null!;
    public decimal PaidAmount { get; set; }
    public decimal RefundedAmount { get; set; }
    public decimal RefundableAmount { get; set; }
    public int RemainingSessions { get; set; }
}

/// <summary>
/// Carries a Mode together with both an Amount and a Sessions count, and a non-null Reason.
/// </summary>
public class MyCreateRefundInput
{
    public EnrollmentRefundMode Mode { get; set; }
    public decimal Amount { get; set; }
    public int Sessions { get; set; }
    public string Reason { get; set; } = null!;
}

/// <summary>
/// ReviewTicketNo is nullable.
/// </summary>
public class MyRefundDto
{
    public Guid Id { get; set; }
    public string RefundNo { get; set; } = null!;
    public Guid OrderId { get; set; }
    public string OrderNo { get; set; } = null!;
    public decimal Amount { get; set; }
    public int SessionsToRevoke { get; set; }
    public string Reason { get; set; } = null!;
    public EnrollmentRefundStatus Status { get; set; }
    public string? ReviewTicketNo { get; set; }
}

/// <summary>
/// No portal method takes a user id, and GetMyOrdersAsync takes no input at all.
/// CreateMyOrderPaymentAsync takes a PaymentScene from RenraTia.Payments, which is why that
/// namespace is imported.
/// </summary>
public interface IMyPortalAppService : IApplicationService
{
    Task<IReadOnlyList<MyStudentDto>> GetMyStudentsAsync();
    Task<IReadOnlyList<MyLessonDto>> GetMyLessonsAsync(MyLessonsInput input);
    Task<IReadOnlyList<MyReviewDto>> GetMyReviewsAsync(MyStudentScopeInput input);
    Task<IReadOnlyList<MyLeaveDto>> GetMyLeavesAsync(MyStudentScopeInput input);
    Task<IReadOnlyList<MyOrderDto>> GetMyOrdersAsync();
    Task<MyOrderDetailDto> GetMyOrderDetailAsync(Guid orderId);
    Task<MyLeaveDto> SubmitLeaveAsync(MySubmitLeaveInput input);
    Task<MyLeaveDto> CancelLeaveAsync(Guid leaveId);
    Task<IReadOnlyList<MyStudentDto>> BindAsync(MyBindInput input);
    Task<MyOrderPaymentDto> CreateMyOrderPaymentAsync(Guid orderId, PaymentScene scene);
    Task<MyRefundableOrderDto> GetMyRefundableOrderAsync(Guid orderId);
    Task<MyRefundDto> CreateMyRefundAsync(Guid orderId, MyCreateRefundInput input);
}
