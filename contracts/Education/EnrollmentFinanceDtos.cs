/*
 * DTOs and app service interface of enrollment finance: overview, receivables, received payments,
 * arrears, refunds and daily closings.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Education;

/// <summary>
/// All five report methods of IEnrollmentFinanceAppService take this one input. A filter such as
/// RefundStatus or Method is therefore carried even to reports whose rows have no such field.
/// MaxResultCount and SkipCount come from ABP's PagedResultRequestDto, and every filter here is
/// nullable so a caller can leave it unset.
/// </summary>
public class GetEnrollmentFinanceInput : PagedResultRequestDto
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public EnrollmentOrderStatus? Status { get; set; }
    public EnrollmentPayMethod? Method { get; set; }
    public EnrollmentRefundStatus? RefundStatus { get; set; }
    public string? FilterText { get; set; }
}

/// <summary>
/// Pairs a count with an amount for receivables, received payments, arrears and refunds, and adds a
/// single NetAmount. Unlike the input, StartDate and EndDate are not nullable here, so the result
/// always carries a date value even when the request left its dates null.
/// </summary>
public class EnrollmentFinanceOverviewDto
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int ReceivableOrderCount { get; set; }
    public decimal ReceivableAmount { get; set; }
    public int PaymentCount { get; set; }
    public decimal ReceivedAmount { get; set; }
    public int ArrearsOrderCount { get; set; }
    public decimal ArrearsAmount { get; set; }
    public int RefundCount { get; set; }
    public decimal RefundedAmount { get; set; }
    public decimal NetAmount { get; set; }
}

/// <summary>
/// One order line of the receivable report. PaidTime is nullable, so an order with no recorded
/// payment time can still be a row.
/// </summary>
public class ReceivableOrderRowDto
{
    public Guid Id { get; set; }
    public string OrderNo { get; set; } = null!;
    public string StudentName { get; set; } = null!;
    public string Summary { get; set; } = null!;
    public decimal PayableAmount { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal DueAmount { get; set; }
    public EnrollmentOrderStatus Status { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime? PaidTime { get; set; }
}

/// <summary>
/// Holds summary totals next to Items. Items starts as an empty list rather than null, so a report
/// with no rows still has a list to iterate.
/// </summary>
public class ReceivableReportDto
{
    public int TotalCount { get; set; }
    public decimal TotalPayable { get; set; }
    public decimal TotalPaid { get; set; }
    public decimal TotalDue { get; set; }
    public List<ReceivableOrderRowDto> Items { get; set; } = [];
}

/// <summary>
/// One entry of ReceivedReportDto.ByMethod, pairing a pay method with a count and an amount.
/// </summary>
public class PaymentMethodAmountDto
{
    public EnrollmentPayMethod Method { get; set; }
    public int Count { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>
/// ExternalTransactionId, OperatorName and Remark are nullable, so a payment row can come without
/// any of them.
/// </summary>
public class ReceivedPaymentRowDto
{
    public Guid Id { get; set; }
    public Guid OrderId { get; set; }
    public string OrderNo { get; set; } = null!;
    public string StudentName { get; set; } = null!;
    public decimal Amount { get; set; }
    public EnrollmentPayMethod Method { get; set; }
    public string? ExternalTransactionId { get; set; }
    public DateTime PaidTime { get; set; }
    public string? OperatorName { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// ByMethod and Items both start as empty lists, so a report with no payments serialises them as
/// empty arrays rather than null.
/// </summary>
public class ReceivedReportDto
{
    public int TotalCount { get; set; }
    public decimal TotalAmount { get; set; }
    public List<PaymentMethodAmountDto> ByMethod { get; set; } = [];
    public List<ReceivedPaymentRowDto> Items { get; set; } = [];
}

/// <summary>
/// AgingDays is a number and AgingBucket a non-null text label beside it. ExpireTime is not
/// nullable here, unlike PaidTime on the receivable row.
/// </summary>
public class ArrearsOrderRowDto
{
    public Guid Id { get; set; }
    public string OrderNo { get; set; } = null!;
    public string StudentName { get; set; } = null!;
    public decimal PayableAmount { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal DueAmount { get; set; }
    public EnrollmentOrderStatus Status { get; set; }
    public int AgingDays { get; set; }
    public string AgingBucket { get; set; } = null!;
    public DateTime CreationTime { get; set; }
    public DateTime ExpireTime { get; set; }
}

/// <summary>
/// Over30Count and Over30Amount form a second count and amount pair next to TotalCount and
/// TotalDue.
/// </summary>
public class ArrearsReportDto
{
    public int TotalCount { get; set; }
    public decimal TotalDue { get; set; }
    public int Over30Count { get; set; }
    public decimal Over30Amount { get; set; }
    public List<ArrearsOrderRowDto> Items { get; set; } = [];
}

/// <summary>
/// Carries a session count, SessionsToRevoke, next to the money Amount. RefundedTime and
/// OperatorName are nullable.
/// </summary>
public class RefundReportRowDto
{
    public Guid Id { get; set; }
    public string RefundNo { get; set; } = null!;
    public string OrderNo { get; set; } = null!;
    public string StudentName { get; set; } = null!;
    public decimal Amount { get; set; }
    public int SessionsToRevoke { get; set; }
    public EnrollmentRefundStatus Status { get; set; }
    public string Reason { get; set; } = null!;
    public DateTime CreationTime { get; set; }
    public DateTime? RefundedTime { get; set; }
    public string? OperatorName { get; set; }
}

/// <summary>
/// TotalAmount and RefundedAmount are kept as separate sums, with PendingCount as a count beside
/// them.
/// </summary>
public class RefundReportDto
{
    public int TotalCount { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal RefundedAmount { get; set; }
    public int PendingCount { get; set; }
    public List<RefundReportRowDto> Items { get; set; } = [];
}

/// <summary>
/// One entry of EnrollmentDailyClosingDto.Checks: a Code and a Message together with the count and
/// amount they concern.
/// </summary>
public class EnrollmentClosingCheckDto
{
    public string Code { get; set; } = null!;
    public string Message { get; set; } = null!;
    public int Count { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>
/// PreviewClosingAsync and RunClosingAsync both return this type, and GetClosingsAsync lists it, so
/// a preview and a listed closing share one shape. The bool Persisted is one of its fields.
/// </summary>
public class EnrollmentDailyClosingDto
{
    public Guid Id { get; set; }
    public DateTime ClosingDate { get; set; }
    public int OrderCount { get; set; }
    public decimal ReceivableAmount { get; set; }
    public int PaymentCount { get; set; }
    public decimal ReceivedAmount { get; set; }
    public int RefundCount { get; set; }
    public decimal RefundedAmount { get; set; }
    public decimal NetAmount { get; set; }
    public int IssueCount { get; set; }
    public EnrollmentClosingStatus Status { get; set; }
    /// <summary>
    /// Checks starts as an empty list. IssueCount and the nullable IssueSummary are separate fields
    /// beside it.
    /// </summary>
    public List<EnrollmentClosingCheckDto> Checks { get; set; } = [];
    public string? IssueSummary { get; set; }
    /// <summary>
    /// ClosedTime and ClosedByName are nullable, so a closing can be returned without either.
    /// </summary>
    public DateTime? ClosedTime { get; set; }
    public string? ClosedByName { get; set; }
    public bool Persisted { get; set; }
}

/// <summary>
/// An ABP application service contract. The five report methods share GetEnrollmentFinanceInput,
/// while the closing methods take a plain date.
/// </summary>
public interface IEnrollmentFinanceAppService : IApplicationService
{
    Task<EnrollmentFinanceOverviewDto> GetOverviewAsync(GetEnrollmentFinanceInput input);
    Task<ReceivableReportDto> GetReceivableAsync(GetEnrollmentFinanceInput input);
    Task<ReceivedReportDto> GetReceivedAsync(GetEnrollmentFinanceInput input);
    Task<ArrearsReportDto> GetArrearsAsync(GetEnrollmentFinanceInput input);
    Task<RefundReportDto> GetRefundsAsync(GetEnrollmentFinanceInput input);
    Task<EnrollmentDailyClosingDto> PreviewClosingAsync(DateTime date);
    Task<EnrollmentDailyClosingDto> RunClosingAsync(DateTime date);
    /// <summary>
    /// When the caller omits it, maxResultCount defaults to 30, and both ends of the date range are
    /// optional.
    /// </summary>
    Task<List<EnrollmentDailyClosingDto>> GetClosingsAsync(DateTime? startDate, DateTime? endDate, int maxResultCount = 30);
}
