/*
 * Reminds tenant administrators of upcoming subscription expiry and moves lapsed tenants to a
 * fallback edition by delegating to the expiry scanner. It then returns the scanner's result as
 * text for the run history.
 */
using RenraTia.Platform.Saas;
using Microsoft.Extensions.Configuration;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform;

/// <summary>
/// 订阅到期扫描 — 到期前 7/3/1/0 天给租户管理员发提醒，
/// 到期未续费自动降级到兜底套餐（未配置时为 free）。可重复执行。
/// </summary>
[ExposeServices(typeof(IScheduledJobExecutor))]
public class SubscriptionExpiryScanJobExecutor : IScheduledJobExecutor, ITransientDependency
{
    private readonly ISubscriptionExpiryScanner _scanner;
    private readonly IConfiguration _configuration;

    public SubscriptionExpiryScanJobExecutor(
        ISubscriptionExpiryScanner scanner,
        IConfiguration configuration)
    {
        _scanner = scanner;
        _configuration = configuration;
    }

    public string Key => "subscription-expiry-scan";

    public string DisplayName => "订阅到期巡检";

    public string Description => "到期前 7/3/1/0 天给租户管理员发提醒；到期未续费自动降级到兜底套餐。可重复执行（幂等）。";

    public async System.Threading.Tasks.Task<string> ExecuteAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        // The fallback edition code comes from Saas:FallbackEditionCode; a missing, empty or
        // whitespace value falls back to free.
        var fallback = _configuration["Saas:FallbackEditionCode"];
        var result = await _scanner.ScanAsync(fallback.IsNullOrWhiteSpace() ? "free" : fallback!, null);
        return result.ToString();
    }
}
