/*
 * DTOs and app service interfaces of invoices: the platform's invoice requests, a tenant's invoice
 * page, invoice file upload and download, and invoice recognition (OCR).
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace RenraTia.Platform.Saas;

/// <summary>
/// InvoiceType, TitleType and Status are plain ints, not enums. Two files hang off a request,
/// InvoiceFileId and SourceFileId, each with its own file name. Each file has a download method on
/// both IInvoiceAppService and ITenantInvoiceAppService.
/// </summary>
public class InvoiceRequestDto : EntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public string? TenantName { get; set; }
    public string RequestNo { get; set; } = null!;
    public int InvoiceType { get; set; }
    public int TitleType { get; set; }
    public string Title { get; set; } = null!;
    public string? TaxNo { get; set; }
    public string? BankName { get; set; }
    public string? BankAccount { get; set; }
    public string? RegisterAddress { get; set; }
    public string? RegisterPhone { get; set; }
    public decimal Amount { get; set; }
    public int OrderCount { get; set; }
    public string? OrderNos { get; set; }
    public string? ReceiverEmail { get; set; }
    public string? ReceiverPhone { get; set; }
    public int Status { get; set; }
    public string? InvoiceNo { get; set; }
    public Guid? InvoiceFileId { get; set; }
    public string? InvoiceFileName { get; set; }
    public Guid? SourceFileId { get; set; }
    public string? SourceFileName { get; set; }
    public string? ExpressCompany { get; set; }
    public string? ExpressNo { get; set; }
    public DateTime? IssuedTime { get; set; }
    public DateTime? ReviewedTime { get; set; }
    public string? ReviewRemark { get; set; }
    public string? Remark { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// TenantId and Status are nullable filters; FilterText is also optional.
/// </summary>
public class GetInvoiceRequestsInput : PagedResultRequestDto
{
    public Guid? TenantId { get; set; }
    public int? Status { get; set; }
    public string? FilterText { get; set; }
}

/// <summary>
/// The counts are ints and the money fields are decimals, so amounts such as 0.10 are held exactly.
/// </summary>
public class InvoiceStatsDto
{
    public int SubmittedCount { get; set; }
    public int ApprovedCount { get; set; }
    public int IssuedCount { get; set; }
    public int RejectedCount { get; set; }
    public decimal IssuedAmount { get; set; }
    public decimal PendingAmount { get; set; }
    public decimal ThisMonthIssuedAmount { get; set; }
}

public class ApproveInvoiceRequestDto
{
    public string? Remark { get; set; }
}

/// <summary>
/// Reason is required, so a rejection with a missing or empty reason fails ABP validation before
/// RejectAsync runs.
/// </summary>
public class RejectInvoiceRequestDto
{
    [Required]
    public string Reason { get; set; } = null!;
}

/// <summary>
/// InvoiceNo is required and must be non-empty. The file Id, the express fields and Remark may be
/// left out.
/// </summary>
public class IssueInvoiceRequestDto
{
    [Required]
    public string InvoiceNo { get; set; } = null!;
    public Guid? InvoiceFileId { get; set; }
    public string? ExpressCompany { get; set; }
    public string? ExpressNo { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// Both download methods return a nullable IRemoteStreamContent, so they can answer with no content
/// instead of a stream.
/// </summary>
public interface IInvoiceAppService : IApplicationService
{
    Task<PagedResultDto<InvoiceRequestDto>> GetListAsync(GetInvoiceRequestsInput input);
    Task<InvoiceRequestDto> GetAsync(Guid id);
    Task<InvoiceStatsDto> GetStatsAsync();
    Task<InvoiceRequestDto> ApproveAsync(Guid id, ApproveInvoiceRequestDto input);
    Task<InvoiceRequestDto> RejectAsync(Guid id, RejectInvoiceRequestDto input);
    Task<InvoiceRequestDto> IssueAsync(Guid id, IssueInvoiceRequestDto input);
    Task<IRemoteStreamContent?> DownloadInvoiceFileAsync(Guid id);
    Task<IRemoteStreamContent?> DownloadSourceFileAsync(Guid id);
}

/// <summary>
/// PaidTime is nullable, while PeriodStart and PeriodEnd are not.
/// </summary>
public class InvoiceableOrderDto
{
    public Guid Id { get; set; }
    public string OrderNo { get; set; } = null!;
    public string EditionName { get; set; } = null!;
    public int Months { get; set; }
    public decimal Amount { get; set; }
    public DateTime? PaidTime { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public bool IsInvoiced { get; set; }
}

/// <summary>
/// Both GetOverviewAsync and GetInvoiceableOrdersAsync return this type. The two lists start empty.
/// </summary>
public class TenantInvoiceOverviewDto
{
    public List<InvoiceableOrderDto> Orders { get; set; } = [];
    public decimal InvoiceableAmount { get; set; }
    public List<InvoiceRequestDto> Requests { get; set; } = [];
    public decimal IssuedAmount { get; set; }
}

/// <summary>
/// Title is the only field here with a data annotation. An empty Title therefore fails validation,
/// while OrderIds, which starts as an empty list, carries no such check in this type.
/// </summary>
public class SubmitInvoiceRequestDto
{
    public List<Guid> OrderIds { get; set; } = [];
    public int InvoiceType { get; set; }
    public int TitleType { get; set; }
    [Required]
    public string Title { get; set; } = null!;
    public string? TaxNo { get; set; }
    public string? BankName { get; set; }
    public string? BankAccount { get; set; }
    public string? RegisterAddress { get; set; }
    public string? RegisterPhone { get; set; }
    public string? ReceiverEmail { get; set; }
    public string? ReceiverPhone { get; set; }
    public string? Remark { get; set; }
    public Guid? SourceFileId { get; set; }
}

/// <summary>
/// CancelMyAsync returns the updated request, not nothing.
/// </summary>
public interface ITenantInvoiceAppService : IApplicationService
{
    Task<TenantInvoiceOverviewDto> GetOverviewAsync();
    Task<TenantInvoiceOverviewDto> GetInvoiceableOrdersAsync();
    Task<InvoiceRequestDto> SubmitAsync(SubmitInvoiceRequestDto input);
    Task<InvoiceRequestDto> CancelMyAsync(Guid id);
    Task<IRemoteStreamContent?> DownloadMyInvoiceFileAsync(Guid id);
    Task<IRemoteStreamContent?> DownloadMySourceFileAsync(Guid id);
}

/// <summary>
/// UploadAsync takes ABP's IRemoteStreamContent, which carries an uploaded stream with its file
/// name and content type, and answers with this record. GetDownloadAsync returns a non-nullable
/// stream, unlike the nullable downloads on the invoice services.
/// </summary>
public class InvoiceFileDto : EntityDto<Guid>
{
    public string Name { get; set; } = null!;
    public string MimeType { get; set; } = null!;
    public long Size { get; set; }
    public DateTime CreationTime { get; set; }
}

public interface IInvoiceFileAppService : IApplicationService
{
    Task<InvoiceFileDto> UploadAsync(IRemoteStreamContent file);
    Task<IRemoteStreamContent> GetDownloadAsync(Guid id);
}

/// <summary>
/// Every field is a nullable string, amounts and the date included. The recognized text is
/// therefore not parsed into numbers or dates by this type, and an unmatched field is null.
/// </summary>
public class InvoiceOcrFieldsDto
{
    public string? Title { get; set; }
    public string? TaxNo { get; set; }
    public string? BankName { get; set; }
    public string? BankAccount { get; set; }
    public string? RegisterAddress { get; set; }
    public string? RegisterPhone { get; set; }
    public string? InvoiceNo { get; set; }
    public string? InvoiceCode { get; set; }
    public string? InvoiceDate { get; set; }
    public string? SellerName { get; set; }
    public string? SellerTaxNo { get; set; }
    public string? AmountWithoutTax { get; set; }
    public string? TaxAmount { get; set; }
    public string? TotalAmount { get; set; }
    public string? TotalAmountInWords { get; set; }
}

/// <summary>
/// Fields starts as a new InvoiceOcrFieldsDto and Warnings as an empty list, so both are non-null
/// on any instance built this way. RawTextPreview is nullable.
/// </summary>
public class InvoiceOcrResultDto
{
    public string FileName { get; set; } = null!;
    public long FileSize { get; set; }
    public string EngineName { get; set; } = null!;
    public int EngineKind { get; set; }
    public int PageCount { get; set; }
    public bool HasTextLayer { get; set; }
    public int MatchedFieldCount { get; set; }
    public bool Success { get; set; }
    public int DurationMs { get; set; }
    public string? RawTextPreview { get; set; }
    public InvoiceOcrFieldsDto Fields { get; set; } = new();
    public List<string> Warnings { get; set; } = [];
}

/// <summary>
/// GetOptionsAsync returns this type. AllowedExtensions starts empty, and MaxFileSizeMb is a whole
/// number of megabytes.
/// </summary>
public class InvoiceOcrOptionsDto
{
    public bool Enabled { get; set; }
    public string EngineName { get; set; } = null!;
    public int MaxFileSizeMb { get; set; }
    public List<string> AllowedExtensions { get; set; } = [];
    public bool ImageOcrEnabled { get; set; }
    public string Hint { get; set; } = null!;
}

/// <summary>
/// FieldCount is nullable, unlike MatchedFieldCount in InvoiceOcrResultDto, so a log row may carry
/// no count.
/// </summary>
public class InvoiceOcrLogDto : EntityDto<Guid>
{
    public string? FileName { get; set; }
    public long SizeBytes { get; set; }
    public int EngineKind { get; set; }
    public string EngineName { get; set; } = null!;
    public bool Success { get; set; }
    public int? FieldCount { get; set; }
    public int DurationMs { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// GetRecentLogsAsync uses 10 for maxResultCount when the caller passes none.
/// </summary>
public interface IInvoiceOcrAppService : IApplicationService
{
    Task<InvoiceOcrResultDto> RecognizeAsync(IRemoteStreamContent file);
    Task<InvoiceOcrOptionsDto> GetOptionsAsync();
    Task<List<InvoiceOcrLogDto>> GetRecentLogsAsync(int maxResultCount = 10);
}
