/*
 * DTOs and app service interfaces of enrollments, enrollment orders with their payments (and the
 * gateway's signed payment notice) and refunds.
 */
using System.ComponentModel.DataAnnotations;
using RenraTia.Payments;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Education;

/// <summary>
/// Paging without Sorting. The student, class and status filters are each optional.
/// </summary>
public class GetEnrollmentsInput : PagedResultRequestDto
{
    public Guid? StudentId { get; set; }
    public Guid? ClassId { get; set; }
    public EnrollmentStatus? Status { get; set; }
}

/// <summary>
/// Body of EnrollAsync, whose class and student ids arrive as separate arguments. Sessions and
/// amount are both present whatever the course's billing type, and ValidTo is optional.
/// </summary>
public class EnrollInput
{
    public int PurchasedSessions { get; set; }
    public decimal PurchasedAmount { get; set; }
    public DateTime? ValidTo { get; set; }
    /// <summary>收据号。</summary>
    public string? OrderNo { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// ValidTo, ExitTime and OrderNo are nullable, so an enrollment may have no end date, no exit time
/// and no receipt number. Balances are kept both as sessions and as an amount.
/// </summary>
public class EnrollmentDto
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = null!;
    public string? StudentNo { get; set; }
    public Guid ClassId { get; set; }
    public string ClassName { get; set; } = null!;
    public string? ClassNo { get; set; }
    public CourseBillingType BillingType { get; set; }
    public int PurchasedSessions { get; set; }
    public int RemainingSessions { get; set; }
    public decimal PurchasedAmount { get; set; }
    public decimal RemainingAmount { get; set; }
    public DateTime ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
    public EnrollmentStatus Status { get; set; }
    public string? OrderNo { get; set; }
    public DateTime? ExitTime { get; set; }
    public string? Remark { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Adds free text to the same optional student, class and status filters used by the enrollment
/// list.
/// </summary>
public class GetEnrollmentOrdersInput : PagedResultRequestDto
{
    public Guid? StudentId { get; set; }
    public Guid? ClassId { get; set; }
    public EnrollmentOrderStatus? Status { get; set; }
    public string? FilterText { get; set; }
}

/// <summary>
/// One class line of an order: the ClassId with the sessions and amount requested. No unit price is
/// sent, though EnrollmentOrderItemDto returns one.
/// </summary>
public class CreateEnrollmentOrderItemInput
{
    public Guid ClassId { get; set; }
    public int Sessions { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>
/// Items starts empty rather than null, so a body without items binds to an empty order. ValidTo
/// and Remark belong to the order as a whole.
/// </summary>
public class CreateEnrollmentOrderInput
{
    public Guid StudentId { get; set; }
    public List<CreateEnrollmentOrderItemInput> Items { get; set; } = [];
    public DateTime? ValidTo { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// Records one payment against an order, whose id arrives as a separate argument of
/// ConfirmPaymentAsync.
/// </summary>
public class ConfirmEnrollmentPaymentInput
{
    public decimal Amount { get; set; }
    public EnrollmentPayMethod Method { get; set; }
    /// <summary>
    /// Optional, so a payment can be confirmed without a gateway reference.
    /// </summary>
    public string? ExternalTransactionId { get; set; }
    public string? Remark { get; set; }
}

public class CancelEnrollmentOrderInput
{
    public string? Reason { get; set; }
}

/// <summary>
/// EnrollmentId is nullable, so an order line may carry no enrollment link.
/// </summary>
public class EnrollmentOrderItemDto
{
    public Guid Id { get; set; }
    public Guid ClassId { get; set; }
    public string ClassName { get; set; } = null!;
    public Guid CourseId { get; set; }
    public string CourseName { get; set; } = null!;
    public CourseBillingType BillingType { get; set; }
    public int Sessions { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Amount { get; set; }
    public Guid? EnrollmentId { get; set; }
}

/// <summary>
/// One payment. EnrollmentOrderDto holds these in a list, so a single order can carry several
/// payments.
/// </summary>
public class EnrollmentPaymentDto
{
    public Guid Id { get; set; }
    public decimal Amount { get; set; }
    public EnrollmentPayMethod Method { get; set; }
    public string? ExternalTransactionId { get; set; }
    public DateTime PaidTime { get; set; }
    public string? OperatorName { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// The amounts come as six separate fields. PayMethod, PaidTime and CancelReason are nullable,
/// while ExpireTime is always present.
/// </summary>
public class EnrollmentOrderDto
{
    public Guid Id { get; set; }
    public string OrderNo { get; set; } = null!;
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = null!;
    public Guid? GuardianUserId { get; set; }
    public decimal ListAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal PayableAmount { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal RefundedAmount { get; set; }
    public decimal DueAmount { get; set; }
    public EnrollmentOrderStatus Status { get; set; }
    public EnrollmentOrderSource Source { get; set; }
    public EnrollmentPayMethod? PayMethod { get; set; }
    public DateTime ExpireTime { get; set; }
    public DateTime? PaidTime { get; set; }
    public string? CancelReason { get; set; }
    public DateTime? ValidTo { get; set; }
    public string? Remark { get; set; }
    public List<EnrollmentOrderItemDto> Items { get; set; } = [];
    public List<EnrollmentPaymentDto> Payments { get; set; } = [];
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Data for starting a payment with a provider. CodeUrl and PayUrl are both nullable, so a client
/// must check which of them is set.
/// </summary>
public class EnrollmentPaymentSessionDto
{
    public Guid OrderId { get; set; }
    public string OrderNo { get; set; } = null!;
    public string Provider { get; set; } = null!;
    public string? CodeUrl { get; set; }
    public string? PayUrl { get; set; }
    public DateTime? ExpireTime { get; set; }
    public decimal DueAmount { get; set; }
}

/// <summary>A gateway's payment notice: Sign is the HMAC of OrderNo, PaidAmount and Timestamp (unix seconds).</summary>
public class EnrollmentPaymentCallbackInput
{
    /// <summary>
    /// Required rejects a notice whose order number is missing, empty or whitespace whenever
    /// validation runs.
    /// </summary>
    [Required]
    public string OrderNo { get; set; } = null!;
    public decimal PaidAmount { get; set; }
    public long Timestamp { get; set; }
    /// <summary>
    /// Nullable, so a notice without a signature still binds; any check of it happens in
    /// HandleAsync.
    /// </summary>
    public string? Sign { get; set; }
    public string? ExternalTransactionId { get; set; }
}

/// <summary>
/// OrderId is nullable, so a result can report an outcome without naming an order.
/// </summary>
public class EnrollmentPaymentCallbackResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = null!;
    public Guid? OrderId { get; set; }
}

public class GetEnrollmentRefundsInput : PagedResultRequestDto
{
    public Guid? OrderId { get; set; }
    public EnrollmentRefundStatus? Status { get; set; }
    public string? FilterText { get; set; }
}

/// <summary>
/// Body of refund CreateAsync, whose order id is a separate argument. Amount and Sessions are plain
/// numbers with no range attribute.
/// </summary>
public class CreateEnrollmentRefundInput
{
    public EnrollmentRefundMode Mode { get; set; }
    public decimal Amount { get; set; }
    public int Sessions { get; set; }
    /// <summary>
    /// Required, so a refund cannot be requested with a missing, empty or whitespace-only reason.
    /// </summary>
    [Required]
    public string Reason { get; set; } = null!;
    /// <summary>
    /// The approver fields are optional, as in SubmitConsumptionAdjustInput.
    /// </summary>
    public Guid? ApproverUserId { get; set; }
    public string? ApproverName { get; set; }
}

/// <summary>
/// OrderNo and StudentName are nullable even though OrderId is not, and RefundedTime stays null on
/// a refund that has none.
/// </summary>
public class EnrollmentRefundDto
{
    public Guid Id { get; set; }
    public string RefundNo { get; set; } = null!;
    public Guid OrderId { get; set; }
    public string? OrderNo { get; set; }
    public string? StudentName { get; set; }
    public decimal Amount { get; set; }
    public int SessionsToRevoke { get; set; }
    public string Reason { get; set; } = null!;
    public EnrollmentRefundStatus Status { get; set; }
    public string? ReviewTicketNo { get; set; }
    public string? OperatorName { get; set; }
    public string? Remark { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime? RefundedTime { get; set; }
}

public interface IEnrollmentAppService : IApplicationService
{
    Task<PagedResultDto<EnrollmentDto>> GetListAsync(GetEnrollmentsInput input);
    Task<EnrollmentDto> GetAsync(Guid id);
    Task<EnrollmentDto> EnrollAsync(Guid classId, Guid studentId, EnrollInput input);
    Task<EnrollmentDto> SuspendAsync(Guid id);
    Task<EnrollmentDto> ResumeAsync(Guid id);
    Task<EnrollmentDto> WithdrawAsync(Guid id);
    Task<EnrollmentDto> CompleteAsync(Guid id);
}

public interface IEnrollmentOrderAppService : IApplicationService
{
    Task<PagedResultDto<EnrollmentOrderDto>> GetListAsync(GetEnrollmentOrdersInput input);
    Task<EnrollmentOrderDto> GetAsync(Guid id);
    Task<EnrollmentOrderDto> CreateAsync(CreateEnrollmentOrderInput input);
    Task<EnrollmentOrderDto> ConfirmPaymentAsync(Guid id, ConfirmEnrollmentPaymentInput input);
    Task<EnrollmentOrderDto> CancelAsync(Guid id, CancelEnrollmentOrderInput input);
    /// <summary>
    /// Takes a PaymentScene and returns a session with provider links, whereas ConfirmPaymentAsync
    /// records a payment from input fields.
    /// </summary>
    Task<EnrollmentPaymentSessionDto> CreatePaymentAsync(Guid id, PaymentScene scene);
}

public interface IEnrollmentPaymentCallbackAppService : IApplicationService
{
    /// <summary>
    /// The single entry point for gateway notices. It answers with a success flag and message
    /// rather than with the order DTO.
    /// </summary>
    Task<EnrollmentPaymentCallbackResultDto> HandleAsync(EnrollmentPaymentCallbackInput input);
}

public interface IEnrollmentRefundAppService : IApplicationService
{
    Task<PagedResultDto<EnrollmentRefundDto>> GetListAsync(GetEnrollmentRefundsInput input);
    Task<EnrollmentRefundDto> GetAsync(Guid id);
    /// <summary>
    /// Refunds are created against an order id; this interface offers no update or delete for them.
    /// </summary>
    Task<EnrollmentRefundDto> CreateAsync(Guid orderId, CreateEnrollmentRefundInput input);
}
