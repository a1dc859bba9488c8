/*
 * Invoice recognition: the engines that read an invoice file's text (the PDF text layer through
 * PdfPig; images through the OCR gateway at the configured URL), the parser that finds the fields
 * of a Chinese VAT invoice in that text, the accepted file types and the OCR settings.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Settings;

namespace RenraTia.Platform.Saas;

/// <summary>
/// Output of both engines. InvoiceFieldParser reads only Text from it.
/// </summary>
public class InvoiceOcrText
{
    public string Text { get; set; } = string.Empty;
    /// <summary>
    /// The PDF engine gives the document's page count. The gateway engine gives the gateway's
    /// pageCount, or 1 when it is absent.
    /// </summary>
    public int PageCount { get; set; }
    /// <summary>
    /// In both engines this is true exactly when the trimmed Text is non-empty.
    /// </summary>
    public bool HasTextLayer { get; set; }
    /// <summary>The engine's own hint for the user, if any.</summary>
    public string? Warning { get; set; }
}

public interface IInvoiceOcrEngine
{
    InvoiceOcrEngineKind Kind { get; }
    string DisplayName { get; }
    Task<InvoiceOcrText> ReadAsync(byte[] content, string fileName, string? contentType);
}

public static class InvoiceOcrConsts
{
    /// <summary>
    /// Lower case with a leading dot, the form the checks below compare against after lowercasing
    /// Path.GetExtension.
    /// </summary>
    public static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".webp"];
    /// <summary>
    /// The PDF type followed by the spread image list, so an extension added to the image list is
    /// allowed here too.
    /// </summary>
    public static readonly string[] AllowedExtensions = [".pdf", .. ImageExtensions];

    /// <summary>
    /// Only the last extension counts and case is ignored. "scan.PDF" passes, "a.pdf.exe" fails,
    /// and a name without an extension yields an empty string and fails.
    /// </summary>
    public static bool IsAllowed(string fileName) => AllowedExtensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());

    public static bool IsImage(string fileName) => ImageExtensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());
}

/// <summary>Files that may be attached to an invoice request (the source file, the issued invoice).</summary>
public static class InvoiceFileConsts
{
    /// <summary>
    /// The same array instance as the OCR list, so the two lists cannot drift apart.
    /// </summary>
    public static readonly string[] AllowedExtensions = InvoiceOcrConsts.AllowedExtensions;

    public static bool IsAllowed(string fileName) => InvoiceOcrConsts.IsAllowed(fileName);
}

public class InvoiceOcrSettingDefinitionProvider : SettingDefinitionProvider
{
    public override void Define(ISettingDefinitionContext context)
    {
        // Defaults are strings: engine "pdf-text", a 10 MB size limit, an empty gateway URL and
        // API key, and a 20-second gateway timeout. GatewayInvoiceOcrEngine reads the gateway URL,
        // key and timeout.
        context.Add(
            new SettingDefinition("RenraTia.Invoice.Ocr.Engine", "pdf-text"),
            new SettingDefinition("RenraTia.Invoice.Ocr.MaxFileSizeMb", "10"),
            new SettingDefinition("RenraTia.Invoice.Ocr.Gateway.Url", string.Empty),
            new SettingDefinition("RenraTia.Invoice.Ocr.Gateway.ApiKey", string.Empty),
            new SettingDefinition("RenraTia.Invoice.Ocr.Gateway.TimeoutSeconds", "20"));
    }
}

public class PdfTextInvoiceOcrEngine : IInvoiceOcrEngine, ITransientDependency
{
    public InvoiceOcrEngineKind Kind => InvoiceOcrEngineKind.PdfText;
    public string DisplayName => "PDF 文本层";

    public Task<InvoiceOcrText> ReadAsync(byte[] content, string fileName, string? contentType)
    {
        // The whole file is parsed from memory. The using statement disposes the document when
        // ReadAsync returns, after the text has been collected.
        using var document = PdfDocument.Open(content);
        // Each page's text is extracted in content order, pages are joined with a newline, and the
        // result is trimmed, so whitespace-only pages leave no text.
        var text = string.Join("\n", document.GetPages().Select(p => ContentOrderTextExtractor.GetText(p))).Trim();
        // The work is synchronous, so the result is wrapped in a completed task. The warning is
        // set only when no text came out, and it points the user to image recognition.
        return Task.FromResult(new InvoiceOcrText
        {
            Text = text,
            PageCount = document.NumberOfPages,
            HasTextLayer = text.Length > 0,
            Warning = text.Length > 0 ? null : "PDF 没有文本层（可能是扫描件），请上传发票图片识别。"
        });
    }
}

/// <summary>Posts the file (multipart field "file", header X-Api-Key) to the gateway URL; the answer is {text, pageCount}.</summary>
public class GatewayInvoiceOcrEngine : IInvoiceOcrEngine, ITransientDependency
{
    /// <summary>
    /// One static client is shared by all instances. Its own timeout is switched off, so the
    /// per-call token built from the setting is the only limit.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly ISettingProvider _settingProvider;

    public GatewayInvoiceOcrEngine(ISettingProvider settingProvider)
    {
        _settingProvider = settingProvider;
    }

    public InvoiceOcrEngineKind Kind => InvoiceOcrEngineKind.ImageOcr;
    public string DisplayName => "图像 OCR 网关";

    public async Task<InvoiceOcrText> ReadAsync(byte[] content, string fileName, string? contentType)
    {
        var url = await _settingProvider.GetOrNullAsync("RenraTia.Invoice.Ocr.Gateway.Url");
        var apiKey = await _settingProvider.GetOrNullAsync("RenraTia.Invoice.Ocr.Gateway.ApiKey");
        // Missing, non-numeric, zero or negative values fall back to 20. "45" gives 45 seconds;
        // "0" or "abc" give 20.
        var seconds = int.TryParse(await _settingProvider.GetOrNullAsync("RenraTia.Invoice.Ocr.Gateway.TimeoutSeconds"), out var s) && s > 0 ? s : 20;
        // The token is passed to the send and to both body reads, so the limit covers the whole
        // exchange, not just the response headers.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));

        var file = new ByteArrayContent(content);
        // Without a known content type, the file part is sent as application/octet-stream.
        file.Headers.ContentType = new MediaTypeHeaderValue(contentType ?? "application/octet-stream");
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new MultipartFormDataContent { { file, "file", fileName } } };
        // The key header is sent only when a non-blank key is configured.
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            request.Headers.Add("X-Api-Key", apiKey);
        }

        using var response = await Http.SendAsync(request, timeout.Token);
        // Any non-2xx status throws, with the gateway's response body in the message.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"OCR 网关返回 HTTP {(int)response.StatusCode}：{await response.Content.ReadAsStringAsync(timeout.Token)}");
        }

        // System.Net.Http.Json uses web defaults, so the JSON properties text and pageCount bind
        // to the record case-insensitively. A literal null body yields empty text and a page count
        // of 1.
        var answer = await response.Content.ReadFromJsonAsync<GatewayAnswer>(timeout.Token);
        var text = answer?.Text?.Trim() ?? string.Empty;
        return new InvoiceOcrText { Text = text, PageCount = answer?.PageCount ?? 1, HasTextLayer = text.Length > 0 };
    }

    private record GatewayAnswer(string? Text, int? PageCount);
}

/// <summary>
/// Values are kept as strings as found, with three exceptions: amounts are rewritten with two
/// decimals, tax numbers are upper-cased, and the date is rewritten as yyyy-MM-dd.
/// </summary>
public class InvoiceParsedFields
{
    public string? BuyerName { get; set; }
    public string? BuyerTaxNo { get; set; }
    public string? BuyerBankName { get; set; }
    public string? BuyerBankAccount { get; set; }
    public string? BuyerAddress { get; set; }
    public string? BuyerPhone { get; set; }
    public string? InvoiceNo { get; set; }
    public string? InvoiceCode { get; set; }
    public string? InvoiceDate { get; set; }
    public string? SellerName { get; set; }
    public string? SellerTaxNo { get; set; }
    public string? AmountWithoutTax { get; set; }
    public string? TaxAmount { get; set; }
    public string? TotalAmount { get; set; }
    public string? TotalAmountInWords { get; set; }
    /// <summary>
    /// Consistency problems found while parsing. An amount mismatch adds an entry here rather than
    /// failing the parse.
    /// </summary>
    public List<string> Warnings { get; } = [];

    /// <summary>An invoice number or a total is enough to fill a request.</summary>
    public bool HasUsableFields => InvoiceNo != null || TotalAmount != null;

    /// <summary>
    /// Counts the non-null values among the 15 fields; Warnings is not counted.
    /// </summary>
    public int MatchedFieldCount() => new[]
    {
        BuyerName, BuyerTaxNo, BuyerBankName, BuyerBankAccount, BuyerAddress, BuyerPhone, InvoiceNo, InvoiceCode,
        InvoiceDate, SellerName, SellerTaxNo, AmountWithoutTax, TaxAmount, TotalAmount, TotalAmountInWords
    }.Count(x => x != null);
}

/// <summary>Finds the fields of a VAT invoice by their printed labels; the buyer's block comes before the seller's.</summary>
public class InvoiceFieldParser : ITransientDependency
{
    /// <summary>
    /// A half-width or full-width colon, with optional spaces on either side. Patterns built with
    /// this constant require the colon; the others make it optional with [:：]?.
    /// </summary>
    private const string Colon = @"\s*[:：]\s*";
    /// <summary>
    /// An optional half- or full-width yuan sign, then group 1: an optional minus, digits with
    /// thousands commas, and exactly two decimals. "¥1,234.50" captures "1,234.50"; "12.5" does not
    /// match.
    /// </summary>
    private const string Money = @"[¥￥]?\s*(-?[\d,]+\.\d{2})";

    public InvoiceParsedFields Parse(InvoiceOcrText raw)
    {
        var text = raw.Text;
        // The invoice number takes 8–20 digits and the code 10–12 digits. The amount in words must
        // follow "价税合计(大写)" with either bracket width. The numeric total must follow "(小写)" on the
        // same line as its label, because [^\n]*? cannot cross a line break.
        var result = new InvoiceParsedFields
        {
            InvoiceNo = First(text, Label("发票号码") + @"\s*[:：]?\s*(\d{8,20})"),
            InvoiceCode = First(text, Label("发票代码") + @"\s*[:：]?\s*(\d{10,12})"),
            TotalAmountInWords = First(text, Label("价税合计") + @"\s*[（(]\s*大\s*写\s*[)）]\s*[:：]?\s*([零壹贰叁肆伍陆柒捌玖拾佰仟万亿圆元角分整正]+)"),
            TotalAmount = Amount(First(text, Label("价税合计") + @"[^\n]*?[（(]\s*小\s*写\s*[)）]\s*[:：]?\s*" + Money)),
        };

        // Accepts 年 and 月 or -, / and . as separators. The closing 日 is not required.
        var date = Regex.Match(text, Label("开票日期") + @"\s*[:：]?\s*(\d{4})\s*[年\-/.]\s*(\d{1,2})\s*[月\-/.]\s*(\d{1,2})");
        if (date.Success)
        {
            // Month and day are zero-padded, so a month captured as "3" becomes "03".
            result.InvoiceDate = $"{date.Groups[1].Value}-{int.Parse(date.Groups[2].Value):D2}-{int.Parse(date.Groups[3].Value):D2}";
        }

        // All name fields are collected in text order. The first is taken as the buyer's and the
        // second as the seller's; later ones are ignored. Each value ends at the first whitespace
        // or colon.
        var names = All(text, Label("名称") + Colon + @"([^\s:：]+)");
        // ElementAtOrDefault gives null when fewer names were found, so a single name sets only
        // the buyer.
        result.BuyerName = names.ElementAtOrDefault(0);
        result.SellerName = names.ElementAtOrDefault(1);
        // Tax numbers are paired the same way. They must be 15–20 letters or digits and are
        // upper-cased.
        var taxNos = All(text, Label("纳税人识别号") + Colon + @"([0-9A-Za-z]{15,20})");
        result.BuyerTaxNo = taxNos.ElementAtOrDefault(0)?.ToUpperInvariant();
        result.SellerTaxNo = taxNos.ElementAtOrDefault(1)?.ToUpperInvariant();

        (result.BuyerAddress, result.BuyerPhone) = SplitTail(First(text, Label("地址") + @"\s*[、,，]?\s*" + Label("电话") + Colon + @"([^\n]+)"), @"(\d[\d\-]{6,})$");
        (result.BuyerBankName, result.BuyerBankAccount) = SplitTail(First(text, Label("开户行及账号") + Colon + @"([^\n]+)"), @"(\d[\d ]{7,})$");

        // The lookbehind rejects a 合计 preceded by 税, so the "价税合计" line is not taken for the line
        // holding the two sums. The first remaining 合计 followed by two money values gives the
        // amount without tax, then the tax.
        var sums = Regex.Match(text, @"(?<!税\s*)合\s*计\s*" + Money + @"\s*" + Money);
        if (sums.Success)
        {
            result.AmountWithoutTax = Amount(sums.Groups[1].Value);
            result.TaxAmount = Amount(sums.Groups[2].Value);
        }

        // The check runs only when all three amounts were found. Amount has already written them
        // in invariant form, so parsing them back does not depend on the current culture. For
        // example, 100.00 + 6.00 against 106.00 passes; against 106.10 it adds a warning.
        if (result.AmountWithoutTax != null && result.TaxAmount != null && result.TotalAmount != null
            && decimal.Parse(result.AmountWithoutTax, CultureInfo.InvariantCulture) + decimal.Parse(result.TaxAmount, CultureInfo.InvariantCulture)
            != decimal.Parse(result.TotalAmount, CultureInfo.InvariantCulture))
        {
            result.Warnings.Add($"金额合计 {result.AmountWithoutTax} + 税额 {result.TaxAmount} 与价税合计 {result.TotalAmount} 不一致，请核对。");
        }

        return result;
    }

    /// <summary>A printed label whose characters may be spread apart ("发 票 号 码").</summary>
    private static string Label(string label) => string.Join(@"\s*", label.Select(c => Regex.Escape(c.ToString())));

    private static string? First(string text, string pattern)
    {
        var match = Regex.Match(text, pattern);
        // Group 1 of the first match, trimmed, or null when nothing matches.
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// Group 1 of every match, trimmed, in the order found.
    /// </summary>
    private static List<string> All(string text, string pattern) =>
        Regex.Matches(text, pattern).Select(m => m.Groups[1].Value.Trim()).ToList();

    /// <summary>
    /// Commas are stripped and the number is rewritten with two decimals in invariant culture, so
    /// "1,234.50" becomes "1234.50". Null passes through.
    /// </summary>
    private static string? Amount(string? value) =>
        value == null ? null : decimal.Parse(value.Replace(",", ""), CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Splits "name tail" where the tail matches <paramref name="tailPattern"/> (a phone, an account).</summary>
    private static (string?, string?) SplitTail(string? value, string tailPattern)
    {
        // Parse uses this for the buyer's address-and-phone line and for the bank-and-account
        // line. The phone tail is a digit followed by at least six digits or hyphens; the account
        // tail is a digit followed by at least seven digits or spaces.
        if (value == null)
        {
            return (null, null);
        }

        // The tail must reach the end of the value. For example, "... 010-12345678" splits into
        // the text before it and "010-12345678".
        var tail = Regex.Match(value, tailPattern);
        if (!tail.Success)
        {
            // When no tail is found, the whole value is kept as the first part and the second part
            // is null.
            return (value, null);
        }

        var head = value[..tail.Index].Trim();
        // An empty head becomes null. Spaces inside the tail are removed, so "6222 0000 1111"
        // yields "622200001111".
        return (head.Length == 0 ? null : head, tail.Groups[1].Value.Replace(" ", ""));
    }
}
