/*
 * A tenant's request for an invoice over its paid subscription orders (submitted, approved, issued,
 * rejected or cancelled), and the log of invoice recognition (OCR) runs.
 */
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Saas;

/// <summary>
/// InvoiceRequest enforces the flow. Submitted goes to Approved, Rejected or Cancelled, and
/// Approved goes to Issued or Rejected. Issued, Rejected and Cancelled accept no further
/// transition.
/// </summary>
public enum InvoiceStatus
{
    Submitted = 0,
    Approved = 1,
    Issued = 2,
    Rejected = 3,
    Cancelled = 4
}

public enum InvoiceType
{
    /// <summary>增值税普通发票</summary>
    Normal = 0,
    /// <summary>增值税专用发票</summary>
    Special = 1
}

public enum InvoiceTitleType
{
    Company = 0,
    Personal = 1
}

/// <summary>
/// The recognition path recorded in InvoiceOcrLog.Engine.
/// </summary>
public enum InvoiceOcrEngineKind
{
    None = 0,
    PdfText = 1,
    ImageOcr = 2
}

/// <summary>
/// A request starts in Submitted, the enum's zero value, because the constructor never assigns
/// Status.
/// </summary>
public class InvoiceRequest : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string RequestNo { get; protected set; } = null!;
    public virtual InvoiceType InvoiceType { get; protected set; }
    public virtual InvoiceTitleType TitleType { get; protected set; }
    public virtual string Title { get; protected set; } = null!;
    public virtual string? TaxNo { get; protected set; }
    public virtual string? BankName { get; protected set; }
    public virtual string? BankAccount { get; protected set; }
    public virtual string? RegisterAddress { get; protected set; }
    public virtual string? RegisterPhone { get; protected set; }
    public virtual decimal Amount { get; protected set; }
    public virtual int OrderCount { get; protected set; }
    /// <summary>Order numbers, comma separated.</summary>
    public virtual string? OrderNos { get; protected set; }
    public virtual string? ReceiverEmail { get; protected set; }
    public virtual string? ReceiverPhone { get; protected set; }
    public virtual InvoiceStatus Status { get; protected set; }
    public virtual string? InvoiceNo { get; protected set; }
    public virtual Guid? InvoiceFileId { get; protected set; }
    public virtual Guid? SourceFileId { get; protected set; }
    public virtual string? ExpressCompany { get; protected set; }
    public virtual string? ExpressNo { get; protected set; }
    public virtual DateTime? IssuedTime { get; protected set; }
    public virtual DateTime? ReviewedTime { get; protected set; }
    public virtual string? ReviewRemark { get; protected set; }
    public virtual string? Remark { get; protected set; }

    /// <summary>
    /// True only in Submitted, the one state that both Approve and Cancel accept.
    /// </summary>
    public bool IsPending => Status == InvoiceStatus.Submitted;

    protected InvoiceRequest()
    {
    }

    /// <summary>
    /// Amount is stored as passed, not summed from the orders. OrderNos joins the numbers with
    /// commas, and OrderCount counts the collection, so a repeated number is counted twice.
    /// </summary>
    public InvoiceRequest(Guid id, Guid tenantId, string requestNo, InvoiceApplyModel model, IReadOnlyCollection<string> orderNos, decimal amount) : base(id)
    {
        TenantId = tenantId;
        RequestNo = requestNo;
        InvoiceType = model.InvoiceType;
        TitleType = model.TitleType;
        Title = model.Title!;
        TaxNo = model.TaxNo;
        BankName = model.BankName;
        BankAccount = model.BankAccount;
        RegisterAddress = model.RegisterAddress;
        RegisterPhone = model.RegisterPhone;
        ReceiverEmail = model.ReceiverEmail;
        ReceiverPhone = model.ReceiverPhone;
        Remark = model.Remark;
        SourceFileId = model.SourceFileId;
        OrderNos = string.Join(",", orderNos);
        OrderCount = orderNos.Count;
        Amount = amount;
    }

    public void Approve(string? remark, DateTime now)
    {
        EnsureStatus(InvoiceStatus.Submitted);
        Status = InvoiceStatus.Approved;
        ReviewRemark = remark;
        ReviewedTime = now;
    }

    /// <summary>
    /// The reason is checked before the status, so a blank reason reports RejectReasonRequired even
    /// for a request in a state that cannot be rejected. Both Submitted and Approved requests can
    /// be rejected, and the reason goes to ReviewRemark.
    /// </summary>
    public void Reject(string reason, DateTime now)
    {
        if (reason.IsNullOrWhiteSpace())
        {
            throw new BusinessException("RenraTia:Invoice:RejectReasonRequired");
        }
        EnsureStatus(InvoiceStatus.Submitted, InvoiceStatus.Approved);
        Status = InvoiceStatus.Rejected;
        ReviewRemark = reason;
        ReviewedTime = now;
    }

    /// <summary>
    /// Only an Approved request can be issued. The invoice number is trimmed, while the file and
    /// express fields are stored as given and may be null.
    /// </summary>
    public void Issue(string invoiceNo, Guid? invoiceFileId, string? expressCompany, string? expressNo, DateTime now)
    {
        if (invoiceNo.IsNullOrWhiteSpace())
        {
            throw new BusinessException("RenraTia:Invoice:InvoiceNoRequired");
        }
        EnsureStatus(InvoiceStatus.Approved);
        Status = InvoiceStatus.Issued;
        InvoiceNo = invoiceNo.Trim();
        InvoiceFileId = invoiceFileId;
        ExpressCompany = expressCompany;
        ExpressNo = expressNo;
        IssuedTime = now;
    }

    /// <summary>
    /// Changes only Remark and checks no status, so it works on a request in any state.
    /// </summary>
    public void Annotate(string? remark) => Remark = remark;

    /// <summary>
    /// Only a Submitted request can be cancelled. The reason is taken as given and stored in
    /// ReviewRemark, and ReviewedTime is left unchanged.
    /// </summary>
    public void Cancel(string reason)
    {
        EnsureStatus(InvoiceStatus.Submitted);
        Status = InvoiceStatus.Cancelled;
        ReviewRemark = reason;
    }

    /// <summary>
    /// When Status is not among the allowed values, throws a BusinessException with code
    /// RenraTia:Invoice:InvalidStatus and the current status under "status".
    /// </summary>
    private void EnsureStatus(params InvoiceStatus[] allowed)
    {
        if (!allowed.Contains(Status))
        {
            throw new BusinessException("RenraTia:Invoice:InvalidStatus").WithData("status", Status);
        }
    }
}

/// <summary>
/// Rows are built only through CreateSucceeded and CreateFailed, because the full constructor is
/// private.
/// </summary>
public class InvoiceOcrLog : CreationAuditedEntity<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string? FileName { get; protected set; }
    public virtual string? ContentType { get; protected set; }
    public virtual long SizeBytes { get; protected set; }
    public virtual InvoiceOcrEngineKind Engine { get; protected set; }
    public virtual bool Success { get; protected set; }
    public virtual int? FieldCount { get; protected set; }
    public virtual int DurationMs { get; protected set; }
    public virtual string? ErrorMessage { get; protected set; }
    public virtual string? RawTextPreview { get; protected set; }

    protected InvoiceOcrLog()
    {
    }

    private InvoiceOcrLog(Guid id, Guid? tenantId, string? fileName, string? contentType, long sizeBytes,
        InvoiceOcrEngineKind engine, int durationMs, string? rawTextPreview) : base(id)
    {
        TenantId = tenantId;
        FileName = fileName;
        ContentType = contentType;
        SizeBytes = sizeBytes;
        Engine = engine;
        DurationMs = durationMs;
        RawTextPreview = rawTextPreview;
    }

    /// <summary>
    /// Success is true and FieldCount is set, while ErrorMessage stays null.
    /// </summary>
    public static InvoiceOcrLog CreateSucceeded(Guid id, Guid? tenantId, string? fileName, string? contentType, long sizeBytes,
        InvoiceOcrEngineKind engine, int fieldCount, int durationMs, string? rawTextPreview)
        => new(id, tenantId, fileName, contentType, sizeBytes, engine, durationMs, rawTextPreview) { Success = true, FieldCount = fieldCount };

    /// <summary>
    /// Success stays false and FieldCount null; a raw text preview can still be kept for a failed
    /// run.
    /// </summary>
    public static InvoiceOcrLog CreateFailed(Guid id, Guid? tenantId, string? fileName, string? contentType, long sizeBytes,
        InvoiceOcrEngineKind engine, string? errorMessage, int durationMs, string? rawTextPreview)
        => new(id, tenantId, fileName, contentType, sizeBytes, engine, durationMs, rawTextPreview) { ErrorMessage = errorMessage };
}
