/*
 * Stand-in for the outside servers RenraTia reaches over the network, on a loopback port: the SMS
 * vendors (Aliyun SendSms, Tencent Cloud SendSms, a generic HTTP gateway), an SMTP server and the
 * WeCom group robot webhook. It checks each request as the vendor would (keys, signatures, phone
 * numbers, message shape), answers in the vendor's format, and keeps what it accepted:
 * GET /received/sms, /received/mail, /received/wecom; the AI chat-completions API (/received/ai)
 * and the invoice OCR gateway (/received/ocr).
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ExternalServices;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<Received>();
builder.Services.AddHostedService<SmtpListener>();
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var config = app.Configuration;
var received = app.Services.GetRequiredService<Received>();

app.MapGet("/received/{kind}", (string kind) => received.List(kind));

// Aliyun dysmsapi SendSms, RPC style: signed query string.
app.MapGet("/aliyun", (HttpRequest request) =>
{
    var query = request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
    var requestId = Guid.NewGuid().ToString().ToUpperInvariant();
    IResult Fail(int status, string code, string message) => Results.Json(new { Code = code, Message = message, RequestId = requestId }, statusCode: status);

    if (query.GetValueOrDefault("Action") != "SendSms")
    {
        return Fail(400, "InvalidAction.NotFound", "Specified api is not found, please check your url and method.");
    }
    var secret = config[$"Aliyun:AccessKeys:{query.GetValueOrDefault("AccessKeyId")}"];
    if (secret == null)
    {
        return Fail(404, "InvalidAccessKeyId.NotFound", "Specified access key is not found.");
    }
    if (!DateTime.TryParse(query.GetValueOrDefault("Timestamp"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var timestamp)
        || Math.Abs((DateTime.UtcNow - timestamp).TotalMinutes) > 15)
    {
        return Fail(400, "InvalidTimeStamp.Expired", "Specified time stamp or date value is expired.");
    }
    // The signature is compared, but SignatureNonce is never checked for reuse. Aliyun's RPC API
    // rejects a nonce it has already seen; here a replayed request inside the 15-minute window is
    // accepted again.
    if (query.GetValueOrDefault("Signature") != VendorSignatures.Aliyun(query, secret))
    {
        return Fail(400, "SignatureDoesNotMatch", "Specified signature is not matched with our calculation.");
    }
    var phones = (query.GetValueOrDefault("PhoneNumbers") ?? "").Split(',');
    if (phones.Any(p => !Regex.IsMatch(p, @"^1\d{10}$")))
    {
        return Fail(200, "isv.MOBILE_NUMBER_ILLEGAL", "非法手机号");
    }
    if (string.IsNullOrWhiteSpace(query.GetValueOrDefault("SignName")))
    {
        return Fail(200, "isv.SMS_SIGNATURE_ILLEGAL", "该账号下找不到对应签名");
    }
    if (!Regex.IsMatch(query.GetValueOrDefault("TemplateCode") ?? "", @"^SMS_\d+$"))
    {
        return Fail(200, "isv.SMS_TEMPLATE_ILLEGAL", "该账号下找不到对应模板");
    }
    Dictionary<string, string>? parameters;
    try
    {
        parameters = JsonSerializer.Deserialize<Dictionary<string, string>>(query.GetValueOrDefault("TemplateParam") ?? "{}");
    }
    catch (JsonException)
    {
        return Fail(200, "isv.INVALID_JSON_PARAM", "JSON参数不合法，只接受字符串值");
    }
    foreach (var phone in phones)
    {
        received.Add("sms", new { vendor = "aliyun", phone, sign = query["SignName"], template = query["TemplateCode"], content = string.Join(" ", parameters!.Values) });
    }
    return Results.Json(new { Code = "OK", Message = "OK", BizId = Random.Shared.NextInt64(100000000000, 999999999999) + "^0", RequestId = requestId });
});

// Tencent Cloud SMS SendSms (2021-01-11), TC3-HMAC-SHA256 signed JSON.
app.MapPost("/tencent", async (HttpRequest request) =>
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    var requestId = Guid.NewGuid().ToString();
    IResult Fail(string code, string message) => Results.Json(new { Response = new { Error = new { Code = code, Message = message }, RequestId = requestId } });

    if (request.Headers["X-TC-Action"] != "SendSms")
    {
        return Fail("InvalidAction", "The action requested is invalid.");
    }
    // This pattern accepts SignedHeaders of exactly content-type;host and nothing else. Tencent
    // Cloud accepts any signed header list that includes those two, so a client that signs more
    // headers gets InvalidAuthorization here.
    var authorization = Regex.Match(request.Headers.Authorization.ToString(), @"^TC3-HMAC-SHA256 Credential=([^/]+)/(\d{4}-\d{2}-\d{2})/sms/tc3_request, SignedHeaders=content-type;host, Signature=([0-9a-f]{64})$");
    if (!authorization.Success)
    {
        return Fail("AuthFailure.InvalidAuthorization", "Authorization header is invalid.");
    }
    var secretKey = config[$"Tencent:SecretKeys:{authorization.Groups[1].Value}"];
    if (secretKey == null)
    {
        return Fail("AuthFailure.SecretIdNotFound", "The SecretId is not found.");
    }
    if (!long.TryParse(request.Headers["X-TC-Timestamp"], out var timestamp) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timestamp) > 300)
    {
        return Fail("AuthFailure.SignatureExpire", "Signature expired.");
    }
    if (VendorSignatures.Tencent(secretKey, request.ContentType ?? "", request.Host.Value!, body, timestamp) != authorization.Groups[3].Value)
    {
        return Fail("AuthFailure.SignatureFailure", "The provided credentials could not be validated.");
    }
    JsonElement json;
    try
    {
        json = JsonDocument.Parse(body).RootElement;
    }
    catch (JsonException)
    {
        return Fail("InvalidParameter", "The request body is not valid JSON.");
    }
    string? Text(string name) => json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    if (!config.GetSection("Tencent:SdkAppIds").Get<string[]>()!.Contains(Text("SmsSdkAppId")))
    {
        return Fail("InvalidParameterValue.SdkAppIdNotExist", "SdkAppId not exist.");
    }
    if (string.IsNullOrWhiteSpace(Text("SignName")))
    {
        return Fail("FailedOperation.SignatureIncorrectOrUnapproved", "signature format is incorrect or signature is not approved.");
    }
    if (!Regex.IsMatch(Text("TemplateId") ?? "", @"^\d+$"))
    {
        return Fail("FailedOperation.TemplateIncorrectOrUnapproved", "template format is incorrect or template is not approved.");
    }
    var content = string.Join(" ", json.GetProperty("TemplateParamSet").EnumerateArray().Select(p => p.GetString()));
    var statuses = json.GetProperty("PhoneNumberSet").EnumerateArray().Select(p => p.GetString()!).Select(phone =>
    {
        if (!Regex.IsMatch(phone, @"^\+(861\d{10}|(?!86)\d{6,15})$"))
        {
            return new { SerialNo = "", PhoneNumber = phone, Fee = 0, Code = "InvalidParameterValue.IncorrectPhoneNumber", Message = "invalid mobile number" };
        }
        received.Add("sms", new { vendor = "tencent", phone, sign = Text("SignName"), template = Text("TemplateId"), content });
        return new { SerialNo = Guid.NewGuid().ToString("N"), PhoneNumber = phone, Fee = 1, Code = "Ok", Message = "send success" };
    }).ToList();
    return Results.Json(new { Response = new { SendStatusSet = statuses, RequestId = requestId } });
});

// A generic SMS gateway: JSON {phone, content, sign} with the X-Api-Key header.
app.MapPost("/sms/send", async (HttpRequest request) =>
{
    if (request.Headers["X-Api-Key"] != config["Generic:ApiKey"])
    {
        return Results.Json(new { success = false, error = "invalid api key" }, statusCode: 401);
    }
    var sms = await request.ReadFromJsonAsync<GenericSms>();
    if (sms?.Phone == null || !Regex.IsMatch(sms.Phone, @"^\+?\d{6,15}$"))
    {
        return Results.Json(new { success = false, error = "invalid phone" }, statusCode: 400);
    }
    if (string.IsNullOrWhiteSpace(sms.Content))
    {
        return Results.Json(new { success = false, error = "empty content" }, statusCode: 400);
    }
    received.Add("sms", new { vendor = "generic", phone = sms.Phone, sign = sms.Sign, template = (string?)null, content = sms.Content });
    return Results.Json(new { success = true, messageId = Guid.NewGuid() });
});

// WeCom group robot webhook: text or markdown messages to the robot named by key.
app.MapPost("/cgi-bin/webhook/send", async (HttpRequest request, string? key) =>
{
    if (!Guid.TryParse(key, out _))
    {
        return Results.Json(new { errcode = 93000, errmsg = "invalid webhook url" });
    }
    JsonElement json;
    try
    {
        json = await request.ReadFromJsonAsync<JsonElement>();
    }
    catch (JsonException)
    {
        return Results.Json(new { errcode = 40035, errmsg = "invalid parameter" });
    }
    var msgtype = json.TryGetProperty("msgtype", out var t) ? t.GetString() : null;
    // Only text and markdown pass. The real robot webhook also takes image, news, file and
    // template_card messages, which get 40008 here.
    if (msgtype is not ("text" or "markdown") || !json.TryGetProperty(msgtype, out var message) || message.ValueKind != JsonValueKind.Object)
    {
        return Results.Json(new { errcode = 40008, errmsg = "invalid message type" });
    }
    var content = message.TryGetProperty("content", out var c) ? c.GetString() : null;
    if (string.IsNullOrWhiteSpace(content))
    {
        return Results.Json(new { errcode = 44004, errmsg = "empty content" });
    }
    received.Add("wecom", new { key, msgtype, content });
    return Results.Json(new { errcode = 0, errmsg = "ok" });
});

// OpenAI-style chat completions (the AI settings test and review drafts): bearer key and model
// checked, the reply worked out from the last user message (what it asks to be answered with, else
// an echo of it), characters counted as tokens.
app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
{
    IResult Fail(int status, string message, string? code) => Results.Json(
        new { error = new { message, type = "invalid_request_error", param = (string?)null, code } }, statusCode: status);

    var key = request.Headers.Authorization.ToString();
    if (!key.StartsWith("Bearer ") || !config.GetSection("OpenAi:ApiKeys").Get<string[]>()!.Contains(key[7..]))
    {
        return Fail(401, "Incorrect API key provided.", "invalid_api_key");
    }
    ChatRequest? chat;
    try
    {
        chat = await request.ReadFromJsonAsync<ChatRequest>();
    }
    catch (JsonException)
    {
        return Fail(400, "We could not parse the JSON body of your request.", null);
    }
    // Any role other than these three gets a 400 here, while the real API also takes developer and
    // tool messages. Content sent as an array of parts already fails at ReadFromJsonAsync above,
    // because Content is a string.
    if (chat?.Messages is not { Count: > 0 } || chat.Messages.Any(m => m.Role is not ("system" or "user" or "assistant")))
    {
        return Fail(400, "Invalid 'messages': expected a non-empty array of system, user or assistant messages.", null);
    }
    if (!config.GetSection("OpenAi:Models").Get<string[]>()!.Contains(chat.Model))
    {
        return Fail(404, $"The model `{chat.Model}` does not exist or you do not have access to it.", "model_not_found");
    }
    if (chat.Temperature is < 0 or > 2)
    {
        return Fail(400, "Invalid 'temperature': must be between 0 and 2.", null);
    }

    var prompt = chat.Messages.LastOrDefault(m => m.Role == "user")?.Content ?? "";
    var asked = Regex.Match(prompt, @"回复[^：:]*[：:]\s*(.+)$");
    var reply = asked.Success ? asked.Groups[1].Value.Trim() : $"已收到（{prompt.Length} 字）：{prompt}";
    var finish = "stop";
    if (chat.MaxTokens is > 0 && reply.Length > chat.MaxTokens)
    {
        reply = reply[..chat.MaxTokens.Value];
        finish = "length";
    }
    var promptTokens = chat.Messages.Sum(m => m.Content?.Length ?? 0);
    received.Add("ai", new { model = chat.Model, prompt, reply });
    return Results.Json(new
    {
        id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model = chat.Model,
        choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = finish } },
        usage = new { prompt_tokens = promptTokens, completion_tokens = reply.Length, total_tokens = promptTokens + reply.Length }
    });
});

// Invoice OCR gateway: the image in multipart field "file" (header X-Api-Key); the answer is the
// text it reads from the image, here the PNG's text chunks (tEXt, iTXt) one per line.
app.MapPost("/ocr/invoice", async (HttpRequest request) =>
{
    if (!config.GetSection("Ocr:ApiKeys").Get<string[]>()!.Contains(request.Headers["X-Api-Key"].ToString()))
    {
        return Results.Json(new { error = "invalid api key" }, statusCode: 401);
    }
    var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
    if (file == null || file.Length == 0)
    {
        return Results.Json(new { error = "file is required" }, statusCode: 400);
    }
    using var memory = new MemoryStream();
    await file.CopyToAsync(memory);
    var text = PngText.Read(memory.ToArray());
    if (text == null)
    {
        return Results.Json(new { error = "unsupported image format" }, statusCode: 415);
    }
    received.Add("ocr", new { fileName = file.FileName, size = file.Length, text });
    return Results.Json(new { text, pageCount = 1 });
});

app.Run();

record ChatMessage(string? Role, string? Content);
/// <summary>
/// There is no stream field, so a request with stream: true still gets one JSON body here. The real
/// API answers such a request with server-sent events.
/// </summary>
record ChatRequest(string? Model, List<ChatMessage>? Messages, double? Temperature,
    [property: System.Text.Json.Serialization.JsonPropertyName("max_tokens")] int? MaxTokens);
record GenericSms(string? Phone, string? Content, string? Sign);
