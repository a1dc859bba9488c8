/*
 * Shared base for enrollment and payment exports. It gives derived providers the order repository
 * and the clock, and ties their availability to the education feature switch. It also resolves the
 * export date range against the clock's current time and turns order statuses and payment methods
 * into Chinese labels.
 */
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using RenraTia.Education;

namespace RenraTia.Platform.Exporting;

/// <summary>
/// 报读缴费导出模板方法：按报读单/报读学员行做 Excel 导出。
/// </summary>
public abstract class EnrollmentFinanceExportProviderBase : ExportProviderBase
{
    protected IRepository<EnrollmentOrder, System.Guid> OrderRepository { get; }

    protected IClock Clock { get; }

    /// <summary>
    /// All derived providers turn on and off together with RenraTiaEducationFeature.Enabled.
    /// </summary>
    public override bool Enabled => RenraTiaEducationFeature.Enabled;

    protected EnrollmentFinanceExportProviderBase(
        IRepository<EnrollmentOrder, System.Guid> orderRepository,
        IClock clock,
        IAsyncQueryableExecuter asyncExecuter)
        : base(asyncExecuter)
    {
        OrderRepository = orderRepository;
        Clock = clock;
    }

    protected (System.DateTime Start, System.DateTime End) ResolveRange(ExportRequest request)
    {
        // Clock.Now is passed as the current time that EnrollmentFinanceRange.Resolve works from,
        // alongside the request's start and end times.
        return EnrollmentFinanceRange.Resolve(request.StartTime, request.EndTime, Clock.Now);
    }

    /// <summary>
    /// A status without a label falls back to its enum name, so a new status exports untranslated
    /// instead of throwing.
    /// </summary>
    protected static string OrderStatusText(EnrollmentOrderStatus status) =>
        status switch
        {
            EnrollmentOrderStatus.PendingPayment => "待支付",
            EnrollmentOrderStatus.Paying => "部分支付",
            EnrollmentOrderStatus.Paid => "已支付",
            EnrollmentOrderStatus.Closed => "已关闭",
            EnrollmentOrderStatus.RefundPending => "退费审批中",
            EnrollmentOrderStatus.Refunded => "部分退款",
            EnrollmentOrderStatus.FullyRefunded => "已全额退款",
            _ => status.ToString()
        };

    /// <summary>
    /// Same fallback as for order status: an unmapped payment method prints its enum name.
    /// </summary>
    protected static string PayMethodText(EnrollmentPayMethod method) =>
        method switch
        {
            EnrollmentPayMethod.WeChat => "微信支付",
            EnrollmentPayMethod.Alipay => "支付宝",
            EnrollmentPayMethod.Manual => "手工登记",
            EnrollmentPayMethod.BankTransfer => "银行转账",
            EnrollmentPayMethod.Cash => "现金",
            _ => method.ToString()
        };
}
