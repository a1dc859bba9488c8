/*
 * States and kinds of enrollment orders, their payments, refunds and daily closings. Where the
 * files name one state two ways, the second name is an alias of the first (same value).
 */
namespace RenraTia.Education;

public enum EnrollmentOrderStatus
{
    /// <summary>待支付。</summary>
    PendingPayment = 0,
    Pending = PendingPayment,
    Unpaid = PendingPayment,
    Draft = PendingPayment,
    /// <summary>部分支付。</summary>
    PartiallyPaid = 1,
    Paying = PartiallyPaid,
    Paid = 2,
    /// <summary>已关闭（取消或超时）。</summary>
    Closed = 3,
    RefundPending = 4,
    /// <summary>部分退款。</summary>
    Refunded = 5,
    FullyRefunded = 6
}

public enum EnrollmentOrderSource
{
    /// <summary>前台报名。</summary>
    StaffCounter = 0,
    /// <summary>客户端（家长）下单。</summary>
    Client = 1
}

public enum EnrollmentPayMethod
{
    Cash = 0,
    WeChat = 1,
    Alipay = 2,
    BankTransfer = 3,
    Manual = 4,
    /// <summary>在线支付（查单补偿确认）。</summary>
    OnlinePay = 5
}

public enum EnrollmentRefundMode
{
    /// <summary>按填写的金额与课次退。</summary>
    Partial = 0,
    /// <summary>退回全部可退金额与剩余课次，并退学。</summary>
    Full = 1
}

public enum EnrollmentRefundStatus
{
    /// <summary>待审批。</summary>
    PendingReview = 0,
    Pending = PendingReview,
    Approved = 1,
    /// <summary>已到账。</summary>
    Refunded = 2,
    Succeeded = Refunded,
    Failed = 3,
    Rejected = 4
}

public enum EnrollmentClosingStatus
{
    Balanced = 0,
    HasIssues = 1
}
