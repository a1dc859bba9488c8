/*
 * Handles payment notifications for enrollment orders inside the process. It checks the timestamp,
 * recomputes the signature with MockWeChatPaymentGateway.ComputeSign, locates the order by number
 * without a tenant session, and confirms payment only when the rounded amounts match. Every
 * rejection returns a result with Success false instead of throwing. State checks run once on the
 * first copy of the order found, then again on a copy reloaded in the order's own tenant before
 * the manager records the payment.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using RenraTia.Payments;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using RenraTia.MultiTenancy;
using Volo.Abp.TenantManagement;
using Volo.Abp.Timing;

namespace RenraTia.Education;

/// <summary>
/// 报读订单支付确认回调，不作为远程服务暴露，仅供进程内调用。
///   - 校验时间戳与签名，失败时返回业务失败；
///   - 依次在宿主与各租户（可有独立库）中按订单号查找订单，再切换到订单所属租户确认收款；
///   - 实收金额必须与订单欠款严格相等。
/// </summary>
[RemoteService(false)]
public class EnrollmentPaymentCallbackAppService : RenraTiaAppService, IEnrollmentPaymentCallbackAppService
{
    /// <summary>
    /// The accepted window covers 300 seconds on either side of the server clock.
    /// </summary>
    private static readonly TimeSpan AllowedSkew = TimeSpan.FromMinutes(5);

    private readonly IRepository<EnrollmentOrder, Guid> _orderRepository;
    private readonly EnrollmentOrderManager _orderManager;
    private readonly ITenantRepository _tenantRepository;
    private readonly IConfiguration _configuration;
    private readonly IClock _clock;
    private readonly ILogger<EnrollmentPaymentCallbackAppService> _logger;

    public EnrollmentPaymentCallbackAppService(
        IRepository<EnrollmentOrder, Guid> orderRepository,
        EnrollmentOrderManager orderManager,
        ITenantRepository tenantRepository,
        IConfiguration configuration,
        IClock clock,
        ILogger<EnrollmentPaymentCallbackAppService> logger)
    {
        _orderRepository = orderRepository;
        _orderManager = orderManager;
        _tenantRepository = tenantRepository;
        _configuration = configuration;
        _clock = clock;
        _logger = logger;
    }

    public virtual async Task<EnrollmentPaymentCallbackResultDto> HandleAsync(EnrollmentPaymentCallbackInput input)
    {
        // A missing or blank setting falls back to a built-in value and logs a warning that names
        // the key.
        var secret = _configuration["RenraTia:Payments:MockSecret"];
        if (secret.IsNullOrWhiteSpace())
        {
            secret = "<dev-pay-mock-secret>";
            _logger.LogWarning(
                "未配置 {Key}，支付回调使用开发默认密钥（生产环境必须配置）",
                "RenraTia:Payments:MockSecret");
        }

        // The clock is converted to UTC Unix seconds and the absolute difference is taken. A
        // timestamp 300 s away passes and one 301 s away fails, whether it lies in the past or the
        // future.
        var skew = Math.Abs(new DateTimeOffset(_clock.Now.ToUniversalTime()).ToUnixTimeSeconds() - input.Timestamp);
        if (skew > (long)AllowedSkew.TotalSeconds)
        {
            return Fail("timestamp expired");
        }

        // The signature covers the order number, the paid amount and the timestamp, so changing
        // any one of them changes the expected value.
        var expectedSign = MockWeChatPaymentGateway.ComputeSign(secret!, input.OrderNo, input.PaidAmount, input.Timestamp);
        if (!FixedTimeEquals(expectedSign, input.Sign))
        {
            _logger.LogWarning("报读订单支付回调验签失败：订单 {OrderNo}", input.OrderNo);
            return Fail("invalid signature");
        }

        // 1) 回调不带租户会话：先宿主、再逐个租户（各用其库）按订单号查找订单；
        EnrollmentOrder? order = null;
        // The first tenant whose store holds the order number wins and the scan stops there. This
        // copy is loaded without Items or Payments.
        foreach (var tenantId in await _tenantRepository.GetHostAndTenantIdsAsync())
        {
            using (CurrentTenant.Change(tenantId))
            {
                order = (await _orderRepository.GetListAsync(x => x.OrderNo == input.OrderNo)).FirstOrDefault();
            }
            if (order is not null)
            {
                break;
            }
        }

        if (order is null)
        {
            return Fail("order not found");
        }

        // This check and the IsPayable check below are early exits on the unloaded copy; both are
        // repeated after the reload.
        if (order.IsFullyPaid)
        {
            // 重复通知幂等：已完全支付时直接返回成功。
            return new EnrollmentPaymentCallbackResultDto { Success = true, Message = "order already paid", OrderId = order.Id };
        }

        if (!order.IsPayable)
        {
            return Fail($"order is {order.Status}");
        }

        // Both sides are rounded to two places away from zero before the exact comparison. With
        // 150.00 due, 149.995 rounds to 150.00 and is accepted, while 149.99 fails with "due
        // 150.00".
        var due = decimal.Round(order.PayableAmount - order.PaidAmount, 2, MidpointRounding.AwayFromZero);
        var paid = decimal.Round(input.PaidAmount, 2, MidpointRounding.AwayFromZero);
        if (paid != due)
        {
            _logger.LogWarning(
                "报读订单支付回调金额不符：订单 {OrderNo} 欠款 {Due} 实收 {Paid}",
                input.OrderNo, due, paid);
            return Fail($"amount mismatch: due {due.ToString("0.00", CultureInfo.InvariantCulture)}");
        }

        // 2) 切到订单所属租户的上下文确认收款。
        using (CurrentTenant.Change(order.TenantId))
        {
            // The order is reloaded with its details inside the owning tenant, so the manager sees
            // full collections and the update goes to that tenant's store.
            var query = await _orderRepository.WithDetailsAsync(x => x.Items, x => x.Payments);
            var trackedOrders = await AsyncExecuter.ToListAsync(query.Where(x => x.Id == order.Id));
            var fullOrder = trackedOrders.FirstOrDefault();
            if (fullOrder is null)
            {
                return Fail("order not found");
            }

            if (fullOrder.IsFullyPaid)
            {
                return new EnrollmentPaymentCallbackResultDto
                {
                    Success = true,
                    Message = "order already paid",
                    OrderId = fullOrder.Id
                };
            }

            if (!fullOrder.IsPayable)
            {
                return Fail($"order is {fullOrder.Status}");
            }

            // No operator id is passed, and the external transaction id fills both the transaction
            // slot and the operator-name slot.
            var (becamePaid, _) = await _orderManager.ConfirmPaymentAsync(
                fullOrder,
                paid,
                EnrollmentPayMethod.WeChat,
                input.ExternalTransactionId,
                null,
                input.ExternalTransactionId,
                _clock.Now,
                "在线支付回调");
            await _orderRepository.UpdateAsync(fullOrder, true);
            return new EnrollmentPaymentCallbackResultDto
            {
                Success = true,
                Message = becamePaid ? "paid" : "partial",
                OrderId = fullOrder.Id
            };
        }
    }

    /// <summary>
    /// A null or blank signature is rejected outright. The received value is trimmed and lowercased
    /// before the comparison, so only a lowercase expected value can match it.
    /// </summary>
    private static bool FixedTimeEquals(string expected, string? actual)
    {
        if (actual.IsNullOrWhiteSpace())
        {
            return false;
        }
        var a = Encoding.UTF8.GetBytes(expected);
        var b = Encoding.UTF8.GetBytes(actual!.Trim().ToLowerInvariant());
        // The byte comparison returns false when the lengths differ and otherwise takes the same
        // time whichever bytes differ.
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>
    /// OrderId is left unset on every failure result.
    /// </summary>
    private static EnrollmentPaymentCallbackResultDto Fail(string message) =>
        new() { Success = false, Message = message };
}
