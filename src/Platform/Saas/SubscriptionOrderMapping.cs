/*
 * Copies an order entity field by field into the DTO the order service returns. Status is cast
 * from its enum to an int, and TenantName is left unset for the caller to fill.
 */
namespace RenraTia.Platform.Saas;

internal static class SubscriptionOrderMapping
{
    public static SubscriptionOrderDto ToDto(TenantSubscriptionOrder x) => new()
    {
        Id = x.Id,
        TenantId = x.TenantId,
        OrderNo = x.OrderNo,
        EditionId = x.EditionId,
        EditionCode = x.EditionCode,
        EditionName = x.EditionName,
        Months = x.Months,
        UnitPrice = x.UnitPrice,
        Amount = x.Amount,
        PaidAmount = x.PaidAmount,
        Status = (int)x.Status,
        PaymentMethod = x.PaymentMethod,
        ExternalOrderNo = x.ExternalOrderNo,
        PaidTime = x.PaidTime,
        PeriodStart = x.PeriodStart,
        PeriodEnd = x.PeriodEnd,
        Remark = x.Remark,
        CancelReason = x.CancelReason,
        CreationTime = x.CreationTime,
    };
}
