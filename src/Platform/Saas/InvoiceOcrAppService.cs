/*
 * Runs invoice recognition on an uploaded PDF or image and returns the parsed fields.
 * RecognizeAsync validates the name and extension and reads the file under a size limit from
 * settings. It picks an engine from the injected set by file type and engine setting, runs it, and
 * parses its text. Results, warnings and a log row are produced whether or not fields were found.
 * Engine failures are logged and rethrown as business errors. Log rows are written in their own
 * unit of work. The options and recent-log queries read the same settings and log table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Platform;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Settings;
using Volo.Abp.Uow;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 发票识别应用服务。
/// 入口只负责体积、类型等通用校验，识别与文本解析下沉到插件实现和 <see cref="InvoiceFieldParser"/>。
/// </summary>
[Authorize("RenraTia.MyInvoices")]
public class InvoiceOcrAppService : RenraTiaAppService, IInvoiceOcrAppService
{
    /// <summary>
    /// Engines are selected by Kind, and only the first registered engine of each kind (PdfText,
    /// ImageOcr) is ever used.
    /// </summary>
    private readonly IEnumerable<IInvoiceOcrEngine> _engines;
    private readonly InvoiceFieldParser _parser;
    private readonly IRepository<InvoiceOcrLog, Guid> _logRepository;
    private readonly ISettingProvider _settingProvider;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IGuidGenerator _guidGenerator;

    public InvoiceOcrAppService(
        IEnumerable<IInvoiceOcrEngine> engines,
        InvoiceFieldParser parser,
        IRepository<InvoiceOcrLog, Guid> logRepository,
        ISettingProvider settingProvider,
        IUnitOfWorkManager unitOfWorkManager,
        IGuidGenerator guidGenerator)
    {
        _engines = engines;
        _parser = parser;
        _logRepository = logRepository;
        _settingProvider = settingProvider;
        _unitOfWorkManager = unitOfWorkManager;
        _guidGenerator = guidGenerator;
    }

    public virtual async Task<InvoiceOcrResultDto> RecognizeAsync(IRemoteStreamContent file)
    {
        if (file == null || string.IsNullOrWhiteSpace(file.FileName))
        {
            throw new BusinessException("RenraTia:030001").WithData("reason", "empty-file");
        }

        var fileName = Path.GetFileName(file.FileName);
        var maxBytes = await GetMaxFileSizeBytesAsync();
        if (!InvoiceOcrConsts.IsAllowed(fileName))
        {
            throw new BusinessException("RenraTia:030001")
                .WithData("fileName", fileName)
                .WithData("allowed", string.Join(", ", InvoiceOcrConsts.AllowedExtensions));
        }

        var content = await ReadAllBytesAsync(file, maxBytes, fileName);

        // The engine is resolved only after the full read, so oversized or empty files fail before
        // the engine setting is consulted.
        var engine = await ResolveEngineAsync(fileName, file.ContentType);
        // The stopwatch covers the engine read and the parsing. On an engine failure it is stopped
        // before the error is logged.
        var stopwatch = Stopwatch.StartNew();
        InvoiceOcrText raw;
        try
        {
            raw = await engine.ReadAsync(content, fileName, file.ContentType);
        }
        catch (OperationCanceledException)
        {
            // A cancellation becomes a localized timeout message, and this path writes no log row.
            throw new UserFriendlyException(L["InvoiceOcr:Timeout"]);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            await WriteLogAsync(fileName, file.ContentType, content.Length, engine.Kind, null, ex.Message, stopwatch.ElapsedMilliseconds);
            // The raw exception message is recorded in the log row and also attached to the
            // business error, together with the engine's display name.
            throw new BusinessException("RenraTia:030006")
                .WithData("engine", engine.DisplayName).WithData("message", ex.Message);
        }

        var parsed = _parser.Parse(raw);
        stopwatch.Stop();

        // The preview is capped at 4000 characters, and the same value goes into the result and
        // the log row.
        var preview = Truncate(raw.Text, 4000);
        // Success means the parser found usable fields. A file with none still returns normally,
        // with Success false and an extra warning.
        var result = new InvoiceOcrResultDto
        {
            FileName = fileName,
            FileSize = content.Length,
            EngineName = engine.DisplayName,
            EngineKind = (int)engine.Kind,
            PageCount = raw.PageCount,
            HasTextLayer = raw.HasTextLayer,
            MatchedFieldCount = parsed.MatchedFieldCount(),
            Success = parsed.HasUsableFields,
            DurationMs = (int)stopwatch.ElapsedMilliseconds,
            RawTextPreview = preview,
            Fields = new InvoiceOcrFieldsDto
            {
                Title = parsed.BuyerName,
                TaxNo = parsed.BuyerTaxNo,
                BankName = parsed.BuyerBankName,
                BankAccount = parsed.BuyerBankAccount,
                RegisterAddress = parsed.BuyerAddress,
                RegisterPhone = parsed.BuyerPhone,
                InvoiceNo = parsed.InvoiceNo,
                InvoiceCode = parsed.InvoiceCode,
                InvoiceDate = parsed.InvoiceDate,
                SellerName = parsed.SellerName,
                SellerTaxNo = parsed.SellerTaxNo,
                AmountWithoutTax = parsed.AmountWithoutTax,
                TaxAmount = parsed.TaxAmount,
                TotalAmount = parsed.TotalAmount,
                TotalAmountInWords = parsed.TotalAmountInWords
            }
        };

        // 引擎自身的提示放在最前，字段解析提示随后
        if (!string.IsNullOrWhiteSpace(raw.Warning))
        {
            result.Warnings.Add(raw.Warning);
        }

        result.Warnings.AddRange(parsed.Warnings);
        if (!result.Success)
        {
            // The "no fields" message goes last, after the engine warning and the parser warnings.
            result.Warnings.Add(L["InvoiceOcr:NoFields"]);
        }

        // On success the matched field count is logged with no error. Otherwise the count is null,
        // which selects the failed log entry, and its message is all warnings joined with " | ".
        await WriteLogAsync(fileName, file.ContentType, content.Length, engine.Kind,
            result.Success ? result.MatchedFieldCount : null,
            result.Success ? null : string.Join(" | ", result.Warnings),
            result.DurationMs, preview);
        return result;
    }

    public virtual async Task<InvoiceOcrOptionsDto> GetOptionsAsync()
    {
        var engineKey = await GetEngineSettingAsync();
        var maxBytes = await GetMaxFileSizeBytesAsync();
        // Integer division turns the byte limit back into megabytes; the default 10,485,760 bytes
        // gives 10.
        var maxMb = (int)(maxBytes / 1024 / 1024);
        var gatewayConfigured = await IsGatewayConfiguredAsync();
        var enabled = IsEngineEnabled(engineKey);
        var dto = new InvoiceOcrOptionsDto
        {
            Enabled = enabled,
            EngineName = DescribeEngine(engineKey),
            MaxFileSizeMb = Math.Max(1, maxMb),
            AllowedExtensions = InvoiceOcrConsts.AllowedExtensions.ToList(),
            ImageOcrEnabled = enabled && gatewayConfigured,
            Hint = L["InvoiceOcr:Hint"].Value
        };
        // A disabled engine takes precedence over a missing gateway URL; when neither applies, the
        // general hint set above remains.
        if (!enabled)
        {
            dto.Hint = L["InvoiceOcr:Disabled"].Value;
        }
        else if (!gatewayConfigured)
        {
            dto.Hint = L["InvoiceOcr:ImageDisabled"].Value;
        }

        return dto;
    }

    public virtual async Task<List<InvoiceOcrLogDto>> GetRecentLogsAsync(int maxResultCount = 10)
    {
        var query = await _logRepository.GetQueryableAsync();
        // Newest logs come first, and the count is clamped, so 0 returns 1 row and 100 returns 50.
        var logs = await AsyncExecuter.ToListAsync(
            query.OrderByDescending(x => x.CreationTime).Take(Math.Clamp(maxResultCount, 1, 50)));
        return logs.Select(x => new InvoiceOcrLogDto
        {
            Id = x.Id,
            FileName = x.FileName,
            SizeBytes = x.SizeBytes,
            EngineKind = (int)x.Engine,
            EngineName = x.Engine switch
            {
                InvoiceOcrEngineKind.PdfText => "PDF 文本层",
                InvoiceOcrEngineKind.ImageOcr => "图像 OCR 网关",
                _ => "未启用"
            },
            Success = x.Success,
            FieldCount = x.FieldCount,
            DurationMs = x.DurationMs,
            ErrorMessage = x.ErrorMessage,
            CreationTime = x.CreationTime
        }).ToList();
    }

    private async Task<IInvoiceOcrEngine> ResolveEngineAsync(string fileName, string? contentType)
    {
        var engineKey = await GetEngineSettingAsync();
        // Only "pdf-text", "auto" and "gateway" pass. "none" and any other value throw, with the
        // setting name in the error data.
        if (!IsEngineEnabled(engineKey))
        {
            throw new BusinessException("RenraTia:030003")
                .WithData("setting", "RenraTia.Invoice.Ocr.Engine");
        }

        // Images always go to the ImageOcr engine, whichever enabled key is set, and need a
        // non-blank gateway URL. Everything else goes to PdfText, even when the key is "gateway".
        if (InvoiceOcrConsts.IsImage(fileName))
        {
            var gateway = _engines.FirstOrDefault(x => x.Kind == InvoiceOcrEngineKind.ImageOcr);
            if (gateway is null || !await IsGatewayConfiguredAsync())
            {
                throw new BusinessException("RenraTia:030003")
                    .WithData("setting", "RenraTia.Invoice.Ocr.Gateway.Url");
            }

            return gateway;
        }

        var pdfText = _engines.FirstOrDefault(x => x.Kind == InvoiceOcrEngineKind.PdfText)
            ?? throw new BusinessException("RenraTia:030003")
                .WithData("setting", "RenraTia.Invoice.Ocr.Engine");
        return pdfText;
    }

    private async Task<string> GetEngineSettingAsync()
    {
        var value = await _settingProvider.GetOrNullAsync("RenraTia.Invoice.Ocr.Engine");
        // A blank setting means "pdf-text". Other values are trimmed and lower-cased, so " Auto "
        // becomes "auto".
        return string.IsNullOrWhiteSpace(value) ? "pdf-text" : value.Trim().ToLowerInvariant();
    }

    private static bool IsEngineEnabled(string engineKey) =>
        engineKey is "pdf-text" or "auto" or "gateway";

    /// <summary>
    /// Every key except "none" and "gateway", including "pdf-text" and "auto", gets the combined
    /// PDF-text-plus-image description.
    /// </summary>
    private static string DescribeEngine(string engineKey) => engineKey switch
    {
        "none" => "未启用",
        "gateway" => "图像 OCR 网关",
        _ => "PDF 文本层 + 图像 OCR"
    };

    private async Task<bool> IsGatewayConfiguredAsync()
    {
        var url = await _settingProvider.GetOrNullAsync("RenraTia.Invoice.Ocr.Gateway.Url");
        // Only checks that the URL setting is non-blank; the gateway is not contacted.
        return !string.IsNullOrWhiteSpace(url);
    }

    private async Task<long> GetMaxFileSizeBytesAsync()
    {
        var value = await _settingProvider.GetOrNullAsync("RenraTia.Invoice.Ocr.MaxFileSizeMb");
        // Missing, non-numeric, zero or negative values fall back to 10. The result is clamped to
        // 1–50 MB, so "80" gives 52,428,800 bytes.
        var mb = int.TryParse(value, out var parsed) && parsed > 0 ? parsed : 10;
        return Math.Clamp(mb, 1, 50) * 1024L * 1024;
    }

    private async Task<byte[]> ReadAllBytesAsync(IRemoteStreamContent file, long maxBytes, string fileName)
    {
        await using var stream = file.GetStream();
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length))) > 0)
        {
            // The limit is checked before each write, so a 10 MB limit accepts exactly 10,485,760
            // bytes. The error reports maxSizeMb through integer division.
            if (memory.Length + read > maxBytes)
            {
                throw new BusinessException("RenraTia:030002")
                    .WithData("fileName", fileName).WithData("maxSizeMb", maxBytes / 1024 / 1024);
            }

            memory.Write(buffer, 0, read);
        }

        // An empty stream passes the file-name check, so it is rejected here with the same
        // empty-file code.
        if (memory.Length == 0)
        {
            throw new BusinessException("RenraTia:030001").WithData("reason", "empty-file");
        }

        return memory.ToArray();
    }

    private async Task WriteLogAsync(string fileName, string? contentType, long sizeBytes,
        InvoiceOcrEngineKind engine, int? fieldCount, string? errorMessage, long durationMs, string? rawTextPreview = null)
    {
        try
        {
            // Whether fieldCount has a value chooses the success or the failure factory. The file
            // name and content type are cut to 256 and 128 characters.
            var log = fieldCount.HasValue
                ? InvoiceOcrLog.CreateSucceeded(_guidGenerator.Create(), CurrentTenant.Id,
                    Truncate(fileName, 256),
                    Truncate(contentType, 128),
                    sizeBytes, engine, fieldCount.Value, (int)durationMs, rawTextPreview)
                : InvoiceOcrLog.CreateFailed(_guidGenerator.Create(), CurrentTenant.Id,
                    Truncate(fileName, 256),
                    Truncate(contentType, 128),
                    sizeBytes, engine, errorMessage, (int)durationMs, rawTextPreview);
            // requiresNew gives the insert its own transaction, committed here, so the row stays
            // even when the caller then throws. This covers the engine-failure path, where the
            // outer unit of work is rolled back.
            using var uow = _unitOfWorkManager.Begin(requiresNew: true, isTransactional: true);
            await _logRepository.InsertAsync(log, autoSave: true);
            await uow.CompleteAsync();
        }
        catch (Exception ex)
        {
            // 日志落库失败不应影响主流程
            Logger.LogWarning(ex, "写入发票识别记录失败：{FileName}", fileName);
        }
    }

    private static string? Truncate(string? value, int maxLength)
    {
        // Null and empty values pass through unchanged; longer strings are cut to maxLength
        // characters, so a 5000-character text keeps its first 4000.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        return value.Length <= maxLength ? value : value[..maxLength];
    }
}
