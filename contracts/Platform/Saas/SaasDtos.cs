/*
 * DTOs and app service interfaces of SaaS billing: editions, tenant subscriptions and quotas,
 * subscription orders, a tenant's billing page, the payment callback and reconciliation.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace RenraTia.Platform.Saas;

/// <summary>
/// The limits are ints and MonthlyPrice is a decimal. Code is non-null here, although the input DTO
/// lets it be left out.
/// </summary>
public class TenantEditionDto : EntityDto<Guid>
{
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public int MaxUsers { get; set; }
    public int MaxStorageMb { get; set; }
    public int MaxTextbooks { get; set; }
    public int MaxOrganizationUnits { get; set; }
    public decimal MonthlyPrice { get; set; }
    public int TrialDays { get; set; }
    public bool IsActive { get; set; }
    public int Sort { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Code is optional and at most 64 characters. Name is required, non-empty and at most 128
/// characters. The Max* limits and TrialDays carry no range annotation. IsActive starts true.
/// </summary>
public class CreateUpdateTenantEditionDto
{
    [StringLength(64)]
    public string? Code { get; set; }
    [Required]
    [StringLength(128)]
    public string Name { get; set; } = null!;
    public int MaxUsers { get; set; }
    public int MaxStorageMb { get; set; }
    public int MaxTextbooks { get; set; }
    public int MaxOrganizationUnits { get; set; }
    public decimal MonthlyPrice { get; set; }
    public int TrialDays { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public int Sort { get; set; }
}

/// <summary>
/// GetListAsync returns a plain list with no paging or filter input.
/// </summary>
public interface IEditionsAppService : IApplicationService
{
    Task<List<TenantEditionDto>> GetListAsync();
    Task<TenantEditionDto> GetAsync(Guid id);
    Task<TenantEditionDto> CreateAsync(CreateUpdateTenantEditionDto input);
    Task<TenantEditionDto> UpdateAsync(Guid id, CreateUpdateTenantEditionDto input);
    Task DeleteAsync(Guid id);
}

/// <summary>
/// EndTime is nullable, so a subscription can have no end time. IsExpired and RemainingDays arrive
/// as ready values, not computed by the caller.
/// </summary>
public class TenantSubscriptionDto : EntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public string? TenantName { get; set; }
    public Guid EditionId { get; set; }
    public string? EditionCode { get; set; }
    public string? EditionName { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public bool IsTrial { get; set; }
    public int Status { get; set; }
    public string? Remark { get; set; }
    public bool IsExpired { get; set; }
    public int RemainingDays { get; set; }
}

public class GetTenantSubscriptionsInput : PagedResultRequestDto
{
    public Guid? EditionId { get; set; }
    public bool? IsExpired { get; set; }
    public string? FilterText { get; set; }
}

/// <summary>
/// Id is nullable, so one SaveAsync call can carry either an existing Id or none. StartTime is a
/// non-nullable DateTime, so a body that leaves it out binds as DateTime.MinValue, not as null.
/// </summary>
public class SaveTenantSubscriptionDto
{
    public Guid? Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid EditionId { get; set; }
    /// <summary>Default: now.</summary>
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public bool IsTrial { get; set; }
    public string? Remark { get; set; }
}

/// <summary>A tenant's quotas and usage; a usage percent of -1 means unlimited.</summary>
public class TenantQuotaSnapshotDto
{
    public Guid? TenantId { get; set; }
    public Guid? EditionId { get; set; }
    public string? EditionCode { get; set; }
    public string? EditionName { get; set; }
    public int MaxUsers { get; set; }
    public int MaxStorageMb { get; set; }
    public int MaxTextbooks { get; set; }
    public int MaxOrganizationUnits { get; set; }
    /// <summary>
    /// Current counts are given for users, textbooks and organization units, plus
    /// CurrentStorageBytes as a long. Percent fields exist only for users, storage and textbooks,
    /// and they are ints, so a share comes out as a whole number.
    /// </summary>
    public int CurrentUsers { get; set; }
    public int CurrentTextbooks { get; set; }
    public int CurrentOrganizationUnits { get; set; }
    public long CurrentStorageBytes { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public bool IsTrial { get; set; }
    public bool IsExpired { get; set; }
    /// <summary>
    /// HasEdition sits beside EditionId, EditionCode and EditionName, which are all nullable.
    /// </summary>
    public bool HasEdition { get; set; }
    public int RemainingDays { get; set; }
    public int UserUsagePercent { get; set; }
    public int StorageUsagePercent { get; set; }
    public int TextbookUsagePercent { get; set; }
}

/// <summary>
/// GetTenantsAsync returns this lookup. HasSubscription is a plain flag on each tenant.
/// </summary>
public class TenantLookupDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public bool HasSubscription { get; set; }
}

/// <summary>
/// GetByTenantAsync returns a nullable DTO, so it can answer with null. GetQuotaAsync takes a
/// nullable tenantId, so it can be called without one.
/// </summary>
public interface ITenantSubscriptionsAppService : IApplicationService
{
    Task<PagedResultDto<TenantSubscriptionDto>> GetListAsync(GetTenantSubscriptionsInput input);
    Task<TenantSubscriptionDto?> GetByTenantAsync(Guid tenantId);
    Task<TenantSubscriptionDto> SaveAsync(SaveTenantSubscriptionDto input);
    Task<TenantSubscriptionDto> CancelAsync(Guid id);
    Task DeleteAsync(Guid id);
    Task<TenantQuotaSnapshotDto> GetQuotaAsync(Guid? tenantId);
    Task<List<TenantLookupDto>> GetTenantsAsync();
}

/// <summary>
/// UnitPrice, Amount and PaidAmount are decimals, and Status is an int code. PaymentMethod and
/// ExternalOrderNo are nullable and share their names with fields in ConfirmOrderPaymentDto and
/// PaymentCallbackInput.
/// </summary>
public class SubscriptionOrderDto : EntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public string? TenantName { get; set; }
    public string OrderNo { get; set; } = null!;
    public Guid EditionId { get; set; }
    public string? EditionCode { get; set; }
    public string EditionName { get; set; } = null!;
    public int Months { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Amount { get; set; }
    public decimal PaidAmount { get; set; }
    public int Status { get; set; }
    public string? PaymentMethod { get; set; }
    public string? ExternalOrderNo { get; set; }
    public DateTime? PaidTime { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public string? Remark { get; set; }
    public string? CancelReason { get; set; }
    public DateTime CreationTime { get; set; }
}

public class GetSubscriptionOrdersInput : PagedResultRequestDto
{
    public Guid? TenantId { get; set; }
    public int? Status { get; set; }
    public string? FilterText { get; set; }
}

/// <summary>
/// This DTO has no data annotations. Months is a plain int, so an omitted value binds as 0.
/// </summary>
public class CreateSubscriptionOrderDto
{
    public Guid TenantId { get; set; }
    public Guid EditionId { get; set; }
    public int Months { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// Every field is nullable, so an empty body is a complete confirmation as far as this type goes.
/// </summary>
public class ConfirmOrderPaymentDto
{
    /// <summary>Default: the order amount.</summary>
    public decimal? PaidAmount { get; set; }
    /// <summary>Default: Manual.</summary>
    public string? PaymentMethod { get; set; }
    public string? ExternalOrderNo { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// RunExpiryScanAsync returns a string, not a typed result.
/// </summary>
public interface ISubscriptionOrdersAppService : IApplicationService
{
    Task<PagedResultDto<SubscriptionOrderDto>> GetListAsync(GetSubscriptionOrdersInput input);
    Task<SubscriptionOrderDto> GetAsync(Guid id);
    Task<SubscriptionOrderDto> CreateAsync(CreateSubscriptionOrderDto input);
    Task<SubscriptionOrderDto> ConfirmPaymentAsync(Guid id, ConfirmOrderPaymentDto input);
    Task<SubscriptionOrderDto> CancelAsync(Guid id);
    Task DeleteAsync(Guid id);
    Task<string> RunExpiryScanAsync();
}

/// <summary>
/// PeriodMonth is a string. PaidAmount, DiscountAmount and InvoiceAmount are decimals. SentTime and
/// FailReason are nullable.
/// </summary>
public class BillingStatementDto : EntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public string? TenantName { get; set; }
    public string PeriodMonth { get; set; } = null!;
    public int Status { get; set; }
    public int OrderCount { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal InvoiceAmount { get; set; }
    public string? EditionName { get; set; }
    public DateTime? SubscriptionEndTime { get; set; }
    public string? OrderNos { get; set; }
    public string? Receiver { get; set; }
    public DateTime? SentTime { get; set; }
    public string? FailReason { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Quota is null until it is set, while Editions and Orders start as empty lists.
/// </summary>
public class TenantBillingOverviewDto
{
    public TenantQuotaSnapshotDto Quota { get; set; } = null!;
    public List<TenantEditionDto> Editions { get; set; } = [];
    public List<SubscriptionOrderDto> Orders { get; set; } = [];
}

/// <summary>
/// This matches CreateSubscriptionOrderDto without TenantId, so a tenant placing an order can't
/// name a tenant in the body.
/// </summary>
public class PlaceSubscriptionOrderDto
{
    public Guid EditionId { get; set; }
    public int Months { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// The tenant-side counterpart of the order and billing services. Its methods take no tenant id,
/// except for the order id in CancelMyOrderAsync.
/// </summary>
public interface ITenantBillingAppService : IApplicationService
{
    Task<TenantBillingOverviewDto> GetOverviewAsync();
    Task<SubscriptionOrderDto> PlaceOrderAsync(PlaceSubscriptionOrderDto input);
    Task<List<SubscriptionOrderDto>> GetMyOrdersAsync();
    Task<List<BillingStatementDto>> GetMyStatementsAsync();
    Task<SubscriptionOrderDto> CancelMyOrderAsync(Guid id);
}

/// <summary>A payment gateway's notice; Sign = lower-case hex HMAC-SHA256 of "OrderNo|PaidAmount(0.00)|Timestamp".</summary>
public class PaymentCallbackInput
{
    /// <summary>
    /// OrderNo is required and non-empty, and it is the first part of the signed text. With OrderNo
    /// "SO1", PaidAmount 99.5 and Timestamp 1234, the format above gives "SO1|99.50|1234" as the
    /// text to sign.
    /// </summary>
    [Required]
    public string OrderNo { get; set; } = null!;
    /// <summary>
    /// A decimal, so 99.5 is held exactly. In the signed text it is written with two decimals, so
    /// 100 appears as 100.00.
    /// </summary>
    public decimal PaidAmount { get; set; }
    /// <summary>Unix seconds.</summary>
    public long Timestamp { get; set; }
    /// <summary>
    /// Sign is nullable, so a callback body can arrive without it.
    /// </summary>
    public string? Sign { get; set; }
    public string? PaymentMethod { get; set; }
    public string? ExternalOrderNo { get; set; }
}

/// <summary>
/// Success and Message describe the outcome. OrderId is nullable, so an answer can carry no order.
/// </summary>
public class PaymentCallbackResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = null!;
    public Guid? OrderId { get; set; }
}

public interface IPaymentCallbackAppService : IApplicationService
{
    Task<PaymentCallbackResultDto> HandleAsync(PaymentCallbackInput input);
}

public class ReconciliationQueryDto
{
    /// <summary>Inclusive; default: the first day of this month.</summary>
    public DateTime? StartDate { get; set; }
    /// <summary>Inclusive; default: a month after the start.</summary>
    public DateTime? EndDate { get; set; }
    /// <summary>
    /// TenantId is nullable beside the two dates, so all three can be left out.
    /// </summary>
    public Guid? TenantId { get; set; }
}

/// <summary>
/// The paging pair is declared here rather than inherited, because this class already derives from
/// ReconciliationQueryDto and a C# class can have only one base class. MaxResultCount starts at 10
/// and SkipCount at 0.
/// </summary>
public class GetReconciliationRowsInput : ReconciliationQueryDto
{
    public int? Status { get; set; }
    public string? FilterText { get; set; }
    public int SkipCount { get; set; }
    public int MaxResultCount { get; set; } = 10;
}

/// <summary>
/// The amounts and CollectionRate are decimals, and the counts are ints.
/// </summary>
public class ReconciliationSummaryDto
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int OrderCount { get; set; }
    public int PaidOrderCount { get; set; }
    public int PendingOrderCount { get; set; }
    public int CancelledOrderCount { get; set; }
    public int RefundedOrderCount { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal PendingAmount { get; set; }
    public decimal RefundAmount { get; set; }
    public decimal AveragePaidAmount { get; set; }
    public int PayingTenantCount { get; set; }
    public decimal CollectionRate { get; set; }
}

/// <summary>
/// The Monthly, ByEdition and ByPaymentMethod lists of ReconciliationOverviewDto all share this
/// shape. Key and Label are separate strings.
/// </summary>
public class ReconciliationBucketDto
{
    public string Key { get; set; } = null!;
    public string Label { get; set; } = null!;
    public int OrderCount { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal Share { get; set; }
}

/// <summary>
/// Bucket is a string name, OldestDays an int and Amount a decimal.
/// </summary>
public class PendingAgingDto
{
    public string Bucket { get; set; } = null!;
    public int OrderCount { get; set; }
    public decimal Amount { get; set; }
    public int OldestDays { get; set; }
}

/// <summary>
/// Summary is null until it is set; the four lists start empty.
/// </summary>
public class ReconciliationOverviewDto
{
    public ReconciliationSummaryDto Summary { get; set; } = null!;
    public List<ReconciliationBucketDto> Monthly { get; set; } = [];
    public List<ReconciliationBucketDto> ByEdition { get; set; } = [];
    public List<ReconciliationBucketDto> ByPaymentMethod { get; set; } = [];
    public List<PendingAgingDto> PendingAging { get; set; } = [];
}

public class GenerateBillingStatementInput
{
    /// <summary>yyyy-MM; default: last month.</summary>
    public string? PeriodMonth { get; set; }
    /// <summary>
    /// Send starts true, so a body that leaves it out binds as true.
    /// </summary>
    public bool Send { get; set; } = true;
}

/// <summary>
/// ExportAsync returns a non-nullable IRemoteStreamContent. GetStatementsAsync passes null for
/// periodMonth when the caller gives none. GenerateStatementsAsync returns a string.
/// </summary>
public interface IReconciliationAppService : IApplicationService
{
    Task<ReconciliationOverviewDto> GetOverviewAsync(ReconciliationQueryDto input);
    Task<PagedResultDto<SubscriptionOrderDto>> GetListAsync(GetReconciliationRowsInput input);
    Task<IRemoteStreamContent> ExportAsync(ReconciliationQueryDto input);
    Task<List<BillingStatementDto>> GetStatementsAsync(string? periodMonth = null);
    Task<string> GenerateStatementsAsync(GenerateBillingStatementInput input);
}
