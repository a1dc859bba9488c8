/*
 * Copies a billing statement entity field by field into its DTO. Status is cast to an int, and
 * TenantName is left unset for the caller to fill.
 */
namespace RenraTia.Platform.Saas;

internal static class BillingStatementMapping
{
    public static BillingStatementDto ToDto(BillingStatement x) => new()
    {
        Id = x.Id,
        TenantId = x.TenantId,
        PeriodMonth = x.PeriodMonth,
        Status = (int)x.Status,
        OrderCount = x.OrderCount,
        PaidAmount = x.PaidAmount,
        DiscountAmount = x.DiscountAmount,
        InvoiceAmount = x.InvoiceAmount,
        EditionName = x.EditionName,
        SubscriptionEndTime = x.SubscriptionEndTime,
        OrderNos = x.OrderNos,
        Receiver = x.Receiver,
        SentTime = x.SentTime,
        FailReason = x.FailReason,
        CreationTime = x.CreationTime,
    };
}
