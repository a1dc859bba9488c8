/*
 * Verifies a signed payment-gateway notification and, if it passes, confirms the matching
 * subscription order through the billing manager. HandleAsync rejects the call unless a callback
 * secret is configured, the timestamp is within five minutes of now, and the HMAC-SHA256 sign over
 * order number, amount and timestamp matches. Only after those checks does it look the order up
 * across all tenants. Already-paid orders answer success, so repeated notifications change
 * nothing. Other non-pending states fail, and confirmation runs inside the order's own tenant.
 * ComputeSign is public and static, so callers can produce the expected sign without an instance.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Saas;

/// <summary>
/// With remote service disabled, ABP does not publish this class as an auto API controller.
/// </summary>
[RemoteService(IsEnabled = false)]
public class PaymentCallbackAppService : RenraTiaAppService, IPaymentCallbackAppService
{
    public const string SecretConfigKey = "Saas:Payment:CallbackSecret";
    /// <summary>
    /// The skew applies in both directions because the check uses Math.Abs.
    /// </summary>
    private static readonly TimeSpan AllowedSkew = TimeSpan.FromMinutes(5);

    private readonly IRepository<TenantSubscriptionOrder, Guid> _orderRepository;
    private readonly ITenantBillingManager _billingManager;
    private readonly IDataFilter _dataFilter;
    private readonly IConfiguration _configuration;
    private readonly ILogger<PaymentCallbackAppService> _logger;

    public PaymentCallbackAppService(
        IRepository<TenantSubscriptionOrder, Guid> orderRepository,
        ITenantBillingManager billingManager,
        IDataFilter dataFilter,
        IConfiguration configuration,
        ILogger<PaymentCallbackAppService> logger)
    {
        _orderRepository = orderRepository;
        _billingManager = billingManager;
        _dataFilter = dataFilter;
        _configuration = configuration;
        _logger = logger;
    }

    public virtual async Task<PaymentCallbackResultDto> HandleAsync(PaymentCallbackInput input)
    {
        var secret = _configuration[SecretConfigKey];
        if (secret.IsNullOrWhiteSpace())
        {
            _logger.LogWarning("未配置 {Key}，支付回调被拒绝", SecretConfigKey);
            return Fail("payment callback is not configured");
        }

        // With now at 1000 and a timestamp of 1400, the gap is 400 seconds, which exceeds 300 and
        // fails; stale and future timestamps are treated alike.
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - input.Timestamp) > (long)AllowedSkew.TotalSeconds)
        {
            return Fail("timestamp expired");
        }

        // The signature is checked before any database access, so unsigned calls never reach the
        // repository.
        if (!FixedTimeEquals(ComputeSign(secret, input.OrderNo, input.PaidAmount, input.Timestamp), input.Sign))
        {
            _logger.LogWarning("支付回调验签失败：订单 {OrderNo}", input.OrderNo);
            return Fail("invalid signature");
        }

        TenantSubscriptionOrder order;
        // Disabling the IMultiTenant filter lets the order number match orders of every tenant;
        // the filter comes back when the block ends, and only the first match is used.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var orderNo = input.OrderNo;
            var found = await _orderRepository.GetListAsync(x => x.OrderNo == orderNo);
            var entity = found.FirstOrDefault();
            if (entity == null)
            {
                return Fail("order not found");
            }

            order = entity;
        }

        // 网关会重试回调，重复通知返回成功即可。
        if (order.IsPaid)
        {
            return new PaymentCallbackResultDto { Success = true, Message = "order already paid", OrderId = order.Id };
        }

        if (!order.IsPending)
        {
            return Fail($"order is {order.Status}");
        }

        // A zero or negative paid amount falls back to the order amount, so a PaidAmount of 0 on a
        // 299.00 order confirms 299.00; a missing method becomes "Gateway".
        var paidAmount = input.PaidAmount > 0 ? input.PaidAmount : order.Amount;
        // The current tenant switches to the order's tenant so the confirmation runs in that
        // tenant's scope.
        using (CurrentTenant.Change(order.TenantId))
        {
            await _billingManager.ConfirmPaymentAsync(order, paidAmount, input.PaymentMethod ?? "Gateway",
                input.ExternalOrderNo);
        }

        return new PaymentCallbackResultDto { Success = true, Message = "ok", OrderId = order.Id };
    }

    public static string ComputeSign(string secret, string orderNo, decimal paidAmount, long timestamp)
    {
        // Amount is fixed to two decimals with invariant culture, so 12.5 signs as "12.50"
        // regardless of server locale, e.g. "A1|12.50|1000".
        var raw = $"{orderNo}|{paidAmount.ToString("0.00", CultureInfo.InvariantCulture)}|{timestamp}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        // The result is 64 lowercase hex characters.
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    private static bool FixedTimeEquals(string expected, string? actual)
    {
        if (actual.IsNullOrWhiteSpace())
        {
            return false;
        }

        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        // The incoming sign is trimmed and lowercased so uppercase hex also matches; a length
        // mismatch simply returns false.
        var actualBytes = Encoding.UTF8.GetBytes(actual!.Trim().ToLowerInvariant());
        return CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }

    private static PaymentCallbackResultDto Fail(string message) => new()
    {
        Success = false,
        Message = message,
    };
}
