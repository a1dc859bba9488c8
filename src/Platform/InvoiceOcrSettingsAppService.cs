/*
 * Reads, writes and tests the global invoice recognition settings kept by ABP's setting manager.
 * GetAsync turns missing or invalid stored values into defaults and reports only whether an API
 * key is present. SetAsync validates the engine, clamps the numbers before storing them as
 * strings, and leaves the key unchanged when none is sent. ProbeGatewayAsync reads the stored URL
 * and times a single GET against it.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.SettingManagement;

namespace RenraTia.Platform;

/// <summary>
/// 发票识别设置的超级管理员读写（Setting 是全局的，不受租户上下文影响）。
/// </summary>
[Authorize("RenraTia.InvoiceOcrSettings")]
public class InvoiceOcrSettingsAppService : RenraTiaAppService, IInvoiceOcrSettingsAppService
{
    /// <summary>
    /// One HttpClient instance is shared by every probe; each call applies its own time limit
    /// through a cancellation token instead of the client's Timeout.
    /// </summary>
    private static readonly HttpClient Client = new();

    private readonly ISettingManager _settingManager;

    public InvoiceOcrSettingsAppService(ISettingManager settingManager)
    {
        _settingManager = settingManager;
    }

    public virtual async Task<InvoiceOcrSettingsDto> GetAsync()
    {
        var engine = await _settingManager.GetOrNullGlobalAsync("RenraTia.Invoice.Ocr.Engine");
        var maxMb = await _settingManager.GetOrNullGlobalAsync("RenraTia.Invoice.Ocr.MaxFileSizeMb");
        var timeout = await _settingManager.GetOrNullGlobalAsync("RenraTia.Invoice.Ocr.Gateway.TimeoutSeconds");
        var apiKey = await _settingManager.GetOrNullGlobalAsync("RenraTia.Invoice.Ocr.Gateway.ApiKey");

        // Values that are missing, unparsable or not positive fall back to defaults: a stored "0"
        // or "abc" for the size limit yields 10, and the same cases for the timeout yield 20.
        return new InvoiceOcrSettingsDto
        {
            Engine = string.IsNullOrWhiteSpace(engine) ? "pdf-text" : engine!,
            MaxFileSizeMb = int.TryParse(maxMb, out var mb) && mb > 0 ? mb : 10,
            GatewayUrl = await _settingManager.GetOrNullGlobalAsync("RenraTia.Invoice.Ocr.Gateway.Url"),
            // API Key 只回显“是否已配置”，不把明文发给前端。
            GatewayApiKeyConfigured = !string.IsNullOrWhiteSpace(apiKey),
            GatewayTimeoutSeconds = int.TryParse(timeout, out var seconds) && seconds > 0 ? seconds : 20
        };
    }

    public virtual async Task SetAsync(SaveInvoiceOcrSettingsDto input)
    {
        // A null engine becomes "pdf-text", and trimming plus lowercasing lets " Gateway " be
        // stored as "gateway"; any other value throws before a single setting is written, so a
        // rejected request saves nothing.
        var engine = (input.Engine ?? "pdf-text").Trim().ToLowerInvariant();
        if (engine is not ("pdf-text" or "gateway" or "none"))
        {
            throw new BusinessException("RenraTia:010001")
                .WithData("name", "RenraTia.Invoice.Ocr.Engine")
                .WithData("value", input.Engine);
        }

        await _settingManager.SetGlobalAsync("RenraTia.Invoice.Ocr.Engine", engine);
        // Zero or negative input takes the default first, then the result is clamped: size 0
        // becomes 10 and 80 becomes 50; timeout 0 becomes 20, 3 becomes 5 and 300 becomes 120.
        await _settingManager.SetGlobalAsync("RenraTia.Invoice.Ocr.MaxFileSizeMb", Math.Clamp(input.MaxFileSizeMb <= 0 ? 10 : input.MaxFileSizeMb, 1, 50).ToString());
        await _settingManager.SetGlobalAsync("RenraTia.Invoice.Ocr.Gateway.TimeoutSeconds", Math.Clamp(input.GatewayTimeoutSeconds <= 0 ? 20 : input.GatewayTimeoutSeconds, 5, 120).ToString());

        var url = input.GatewayUrl?.Trim();
        // A null URL is stored as an empty string, which ProbeGatewayAsync treats as not
        // configured.
        await _settingManager.SetGlobalAsync("RenraTia.Invoice.Ocr.Gateway.Url", url ?? string.Empty);

        // API Key 空串表示“不修改”，避免编辑时回显为空后把密钥清掉。
        if (!string.IsNullOrWhiteSpace(input.GatewayApiKey))
        {
            await _settingManager.SetGlobalAsync("RenraTia.Invoice.Ocr.Gateway.ApiKey", input.GatewayApiKey.Trim());
        }
    }

    public virtual async Task<InvoiceOcrProbeResultDto> ProbeGatewayAsync()
    {
        var url = await _settingManager.GetOrNullGlobalAsync("RenraTia.Invoice.Ocr.Gateway.Url");
        if (string.IsNullOrWhiteSpace(url))
        {
            return new InvoiceOcrProbeResultDto { Configured = false, Message = "尚未配置网关地址。" };
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // The probe has a fixed 8-second limit that does not depend on the stored gateway timeout;
        // on expiry the resulting cancellation exception is caught below and reported as
        // unreachable.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        try
        {
            using var response = await Client.GetAsync(url, timeout.Token);
            stopwatch.Stop();
            // Any HTTP response, including error status codes, counts as reachable; only an
            // exception marks the gateway unreachable.
            return new InvoiceOcrProbeResultDto
            {
                Configured = true,
                Reachable = true,
                DurationMs = (int)stopwatch.ElapsedMilliseconds,
                Message = $"网关可达，HTTP {(int)response.StatusCode}。"
            };
        }
        catch (Exception ex)
        {
            // The elapsed time is also reported on failure, so a timeout shows roughly 8000 ms.
            stopwatch.Stop();
            return new InvoiceOcrProbeResultDto
            {
                Configured = true,
                Reachable = false,
                DurationMs = (int)stopwatch.ElapsedMilliseconds,
                Message = $"网关不可达：{ex.Message}"
            };
        }
    }
}
