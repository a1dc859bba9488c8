/*
 * Declares two asynchronous notifications for an invoice request, one when it is issued and one
 * when it is rejected.
 */
using System.Threading.Tasks;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 开票申请状态变更通知：签发/驳回时发出通知。
/// </summary>
public interface IInvoiceNotifier
{
    Task NotifyIssuedAsync(InvoiceRequest request);
    Task NotifyRejectedAsync(InvoiceRequest request);
}
