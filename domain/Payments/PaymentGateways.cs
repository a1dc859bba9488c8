/*
 * Online payment of enrollment orders: the gateway contract (start a payment, query a trade, close
 * it), the selector that picks the configured gateway ("RenraTia:Payments:Provider"), the gateway
 * used when none is configured, and the mock WeChat gateway that stands in for WeChat Pay.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using RenraTia.Education;

namespace RenraTia.Payments;

public enum PaymentScene
{
    /// <summary>扫码支付：返回二维码链接。</summary>
    Native = 0,
    /// <summary>手机网页支付：返回跳转链接。</summary>
    H5 = 1
}

public enum PaymentTradeState
{
    NotPaid = 0,
    Paid = 1,
    Closed = 2
}

public record PaymentCreateResult(string Provider, string? CodeUrl, string? PayUrl, DateTime? ExpireTime);

public record PaymentQueryResult(PaymentTradeState State, decimal? PaidAmount, string? ExternalTransactionId);

public interface IPaymentGateway
{
    string Provider { get; }
    Task<PaymentCreateResult> CreateAsync(EnrollmentOrder order, PaymentScene scene);
    Task<PaymentQueryResult> QueryAsync(string orderNo, CancellationToken cancellationToken = default);
    Task CloseAsync(string orderNo, CancellationToken cancellationToken = default);
}

public class PaymentGatewaySelector : ITransientDependency
{
    private readonly IEnumerable<IPaymentGateway> _gateways;
    private readonly IConfiguration _configuration;

    public PaymentGatewaySelector(IEnumerable<IPaymentGateway> gateways, IConfiguration configuration)
    {
        _gateways = gateways;
        _configuration = configuration;
    }

    /// <summary>The gateway named by "RenraTia:Payments:Provider", or the null gateway.</summary>
    public virtual IPaymentGateway Get()
    {
        var provider = _configuration["RenraTia:Payments:Provider"];
        return _gateways.FirstOrDefault(x => x.Provider == provider) ?? _gateways.OfType<NullPaymentGateway>().First();
    }
}

/// <summary>No online payment configured: starting one is refused, nothing can be queried or closed.</summary>
public class NullPaymentGateway : IPaymentGateway, ITransientDependency
{
    public string Provider => "None";

    public Task<PaymentCreateResult> CreateAsync(EnrollmentOrder order, PaymentScene scene)
        => throw new BusinessException("RenraTia:Education:OnlinePaymentNotConfigured");

    public Task<PaymentQueryResult> QueryAsync(string orderNo, CancellationToken cancellationToken = default)
        => Task.FromResult(new PaymentQueryResult(PaymentTradeState.NotPaid, null, null));

    public Task CloseAsync(string orderNo, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

/// <summary>
/// Stand-in for WeChat Pay. It hands out a pay link for the order; the money only counts when a
/// notice signed with "RenraTia:Payments:MockSecret" (see ComputeSign) reaches the payment callback,
/// or staff confirm it by hand. It never reports a trade paid by itself, and keeps no trades to close.
/// </summary>
public class MockWeChatPaymentGateway : IPaymentGateway, ITransientDependency
{
    public string Provider => "MockWeChat";

    public Task<PaymentCreateResult> CreateAsync(EnrollmentOrder order, PaymentScene scene)
    {
        var url = $"mockpay://wechat/{order.OrderNo}?amount={(order.PayableAmount - order.PaidAmount).ToString("0.00", CultureInfo.InvariantCulture)}";
        return Task.FromResult(new PaymentCreateResult(Provider, scene == PaymentScene.Native ? url : null,
            scene == PaymentScene.H5 ? url : null, order.ExpireTime));
    }

    public Task<PaymentQueryResult> QueryAsync(string orderNo, CancellationToken cancellationToken = default)
        => Task.FromResult(new PaymentQueryResult(PaymentTradeState.NotPaid, null, null));

    public Task CloseAsync(string orderNo, CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>HMAC-SHA256 (lowercase hex) over "orderNo|amount with two decimals|unix seconds".</summary>
    public static string ComputeSign(string secret, string orderNo, decimal paidAmount, long timestamp)
    {
        var raw = $"{orderNo}|{paidAmount.ToString("0.00", CultureInfo.InvariantCulture)}|{timestamp}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }
}
