/*
 * Maps an invoice request entity to its DTO field by field, with no lookups or computed values.
 */
namespace RenraTia.Platform.Saas;

internal static class InvoiceRequestMapping
{
    /// <summary>
    /// InvoiceType, TitleType and Status are cast to int, so the DTO carries numeric codes;
    /// InvoiceFileId and SourceFileId stay plain ids, which InvoiceFileContentFactory.CreateAsync
    /// can turn into file content.
    /// </summary>
    public static InvoiceRequestDto ToDto(InvoiceRequest x)
    {
        return new InvoiceRequestDto
        {
            Id = x.Id,
            TenantId = x.TenantId,
            RequestNo = x.RequestNo,
            InvoiceType = (int)x.InvoiceType,
            TitleType = (int)x.TitleType,
            Title = x.Title,
            TaxNo = x.TaxNo,
            BankName = x.BankName,
            BankAccount = x.BankAccount,
            RegisterAddress = x.RegisterAddress,
            RegisterPhone = x.RegisterPhone,
            Amount = x.Amount,
            OrderCount = x.OrderCount,
            OrderNos = x.OrderNos,
            ReceiverEmail = x.ReceiverEmail,
            ReceiverPhone = x.ReceiverPhone,
            Status = (int)x.Status,
            InvoiceNo = x.InvoiceNo,
            InvoiceFileId = x.InvoiceFileId,
            SourceFileId = x.SourceFileId,
            ExpressCompany = x.ExpressCompany,
            ExpressNo = x.ExpressNo,
            IssuedTime = x.IssuedTime,
            ReviewedTime = x.ReviewedTime,
            ReviewRemark = x.ReviewRemark,
            Remark = x.Remark,
            CreationTime = x.CreationTime,
        };
    }
}
