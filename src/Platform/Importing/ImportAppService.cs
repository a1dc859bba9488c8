/*
 * Imports rows from an uploaded .xlsx file into a chosen scene. The service picks the enabled
 * handler for that scene, checks the caller's permission, the file and its extension, and saves a
 * session before reading anything. The sheet is then read with MiniExcel, capped at the handler's
 * row limit, and matched to the template headers after normalising spaces and full-width
 * characters. Each non-blank row becomes string cells that are passed to the handler, and its
 * outcome is saved as a session row. The session then records totals or a failure message.
 */
using RenraTia.Platform.Exporting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using MiniExcelLibs;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Security.Claims;

namespace RenraTia.Platform.Importing;

/// <summary>
/// 导入 AppService。
/// 约定：单文件同步解析／校验／落库（≤<see cref="IImportHandler.MaxRows"/> 行）导入即生效，
/// 逐行结果记入会话行表，失败行可在模板纠正后整文件重导。
/// </summary>
[Authorize]
public class ImportAppService : RenraTiaAppService, IImportAppService
{
    /// <summary>
    /// Sessions and their per-row results live in separate repositories, linked by SessionId.
    /// </summary>
    private readonly IRepository<ImportSession, Guid> _sessionRepository;
    private readonly IRepository<ImportSessionRow, Guid> _rowRepository;
    /// <summary>
    /// Every registered handler is injected; each public method picks one by Scene and IsEnabled.
    /// </summary>
    private readonly IEnumerable<IImportHandler> _handlers;
    private readonly IAuthorizationService _authorizationService;
    private readonly ICurrentPrincipalAccessor _principalAccessor;

    public ImportAppService(
        IRepository<ImportSession, Guid> sessionRepository,
        IRepository<ImportSessionRow, Guid> rowRepository,
        IEnumerable<IImportHandler> handlers,
        IAuthorizationService authorizationService,
        ICurrentPrincipalAccessor principalAccessor)
    {
        _sessionRepository = sessionRepository;
        _rowRepository = rowRepository;
        _handlers = handlers;
        _authorizationService = authorizationService;
        _principalAccessor = principalAccessor;
    }

    /// <summary>可用的导入场景（仅返回已启用的处理器，并标注当前用户是否有权限）。</summary>
    public virtual async Task<List<ImportSceneDto>> GetScenesAsync()
    {
        var scenes = new List<ImportSceneDto>();
        // Disabled handlers are left out entirely. Enabled ones are still listed when the user
        // lacks permission, with CanImport set to false.
        foreach (var h in _handlers.Where(h => h.IsEnabled))
        {
            scenes.Add(new ImportSceneDto
            {
                Scene = h.Scene,
                DisplayName = h.DisplayName,
                CanImport = await CanUseAsync(h)
            });
        }
        // Sorting happens after all permission checks, so the output order never depends on
        // registration order.
        return scenes.OrderBy(x => x.DisplayName).ToList();
    }

    /// <summary>导入记录（当前租户）。</summary>
    [Authorize("RenraTia.Imports")]
    public virtual async Task<PagedResultDto<ImportSessionDto>> GetSessionsAsync(GetImportSessionsInput input)
    {
        var query = await _sessionRepository.GetQueryableAsync();
        if (!input.Scene.IsNullOrWhiteSpace())
        {
            query = query.Where(x => x.Scene == input.Scene);
        }
        // The count is taken before ordering and paging, so it covers every session matching the
        // scene filter.
        var totalCount = await AsyncExecuter.CountAsync(query);
        query = query.OrderByDescending(x => x.CreationTime);
        var items = await AsyncExecuter.ToListAsync(query.Skip(input.SkipCount).Take(input.MaxResultCount));
        return new PagedResultDto<ImportSessionDto>(totalCount, items.Select(ToDto).ToList());
    }

    /// <summary>某次导入的逐行明细（含失败原因，按行号分页）。</summary>
    [Authorize("RenraTia.Imports")]
    public virtual async Task<PagedResultDto<ImportSessionRowDto>> GetRowsAsync(Guid sessionId, PagedResultRequestDto input)
    {
        // 必须能查到该会话（再走租户过滤），防跨租户读明细。
        await _sessionRepository.GetAsync(sessionId);

        var query = (await _rowRepository.GetQueryableAsync()).Where(x => x.SessionId == sessionId);
        var totalCount = await AsyncExecuter.CountAsync(query);
        // Ordering by RowNumber keeps pages stable and in sheet order.
        var items = await AsyncExecuter.ToListAsync(query.OrderBy(x => x.RowNumber).Skip(input.SkipCount).Take(input.MaxResultCount));
        return new PagedResultDto<ImportSessionRowDto>(totalCount, items.Select(x => new ImportSessionRowDto
        {
            Id = x.Id,
            RowNumber = x.RowNumber,
            Success = x.Success,
            Error = x.Error,
            Summary = x.Summary
        }).ToList());
    }

    /// <summary>上传并导入：解析＋逐行校验＋（非空执行）逐行落库，记入会话。超上限行/解析失败整文件拒绝。</summary>
    public virtual async Task<ImportSessionDto> UploadAsync(string scene, IRemoteStreamContent file)
    {
        // Scene matching is exact and case-sensitive. If two enabled handlers share a scene, the
        // first one registered wins.
        var handler = _handlers.FirstOrDefault(h => h.Scene == scene && h.IsEnabled)
            ?? throw new UserFriendlyException("未知的导入场景：" + scene);
        if (!await CanUseAsync(handler))
        {
            throw new UserFriendlyException("您没有该场景的导入权限");
        }
        // A null file and a zero-length file are both rejected before any session is created.
        if (file == null || file.ContentLength == 0)
        {
            throw new UserFriendlyException("请选择要上传的 xlsx 文件");
        }
        // Without a file name, the name falls back to import.xlsx, which passes the extension
        // check.
        var fileName = file.FileName ?? "import.xlsx";
        if (!fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            throw new UserFriendlyException("仅支持 .xlsx 文件（请从模板另存后填写）");
        }

        var session = new ImportSession(GuidGenerator.Create(), CurrentTenant.Id, handler.Scene, fileName);
        // The session is saved before parsing so that a failed or rejected file still leaves a
        // record.
        await _sessionRepository.InsertAsync(session, autoSave: true);

        try
        {
            // await using disposes the upload stream once the try block ends, including on early
            // returns.
            await using var stream = file.GetStream();
            // 首行列头作键名；值按 Excel 推断类型返回（日期为 DateTime）。
            var raw = MiniExcel.Query(stream, useHeaderRow: true, sheetName: null, excelType: ExcelType.UNKNOWN)
                .Cast<IDictionary<string, object>>()
                .ToList();

            // 业务上限：单文件行数，超限整文件拒绝（标失败，会话留档，避免无限量处理 / DoS）
            if (raw.Count == 0)
            {
                // An empty sheet ends with a failed session rather than an exception.
                session.MarkFailed("文件没有数据行", Clock.Now);
                await _sessionRepository.UpdateAsync(session, autoSave: true);
                return ToDto(session);
            }
            if (raw.Count > handler.MaxRows)
            {
                // For example, 1200 rows against a MaxRows of 1000 fail the whole file, and no row
                // is processed.
                session.MarkFailed($"单文件最多 {handler.MaxRows} 行（当前 {raw.Count} 行），请分批导入", Clock.Now);
                await _sessionRepository.UpdateAsync(session, autoSave: true);
                return ToDto(session);
            }

            var success = 0;
            var failed = 0;
            var rowNumber = 1; // 表头在第 1 行，数据从第 2 行起（与 Excel 行号对齐）

            // 列头容忍：首尾空格 + 全半角差异视为一致；建一次索引供逐行取值
            var headerIndex = raw[0].Keys.GroupBy(NormalizeHeader).ToDictionary(g => g.Key, g => g.First());
            // Only the first row's keys are used to build the index. This check ensures that the
            // headerIndex lookup in NormalizeCells always finds every template header.
            var missing = handler.TemplateColumns.Where(c => !headerIndex.ContainsKey(NormalizeHeader(c.Header)))
                .Select(c => c.Header).ToList();
            if (missing.Count > 0)
            {
                session.MarkFailed("缺少列头：" + string.Join("、", missing) + "（列头需与模板一致，容忍首尾空格与全半角；请从模板另存后填写）", Clock.Now);
                await _sessionRepository.UpdateAsync(session, autoSave: true);
                return ToDto(session);
            }

            foreach (var row in raw)
            {
                // The counter advances before blank rows are skipped, so blank rows still use up a
                // row number. The first data row is 2, the fifth is 6.
                rowNumber++;
                var cells = NormalizeCells(handler.TemplateColumns, row, headerIndex);
                var summary = BuildSummary(cells);

                ImportRowOutcome outcome;
                try
                {
                    // 全空行不处理也不计数（模板常带的空行）
                    if (cells.Values.All(string.IsNullOrWhiteSpace))
                    {
                        continue;
                    }
                    // Cells are keyed by the template header text, not by the header as written in
                    // the file.
                    outcome = await handler.ProcessRowAsync(rowNumber, cells);
                }
                catch (Exception ex)
                {
                    // 单行异常不影响其它行，记失败原因后继续
                    outcome = ImportRowOutcome.Fail(ex.Message, summary);
                }

                if (outcome.Success)
                {
                    success++;
                }
                else
                {
                    failed++;
                }

                await _rowRepository.InsertAsync(new ImportSessionRow(
                    GuidGenerator.Create(), CurrentTenant.Id, session.Id, rowNumber,
                    outcome.Success, outcome.Error, outcome.Success ? outcome.Summary : summary));
            }

            // rowNumber - 1 equals raw.Count, so blank rows count toward the total but not toward
            // success or failed. For example, with 5 rows including 1 blank, the total is 5 and
            // success plus failed is 4.
            session.Complete(rowNumber - 1, success, failed, Clock.Now);
            await _sessionRepository.UpdateAsync(session, autoSave: true);
        }
        catch (Exception ex) when (ex is not UserFriendlyException)
        {
            // 文件本身解析失败（格式损坏等）：整文件失败
            Logger.LogCritical(ex, "导入文件解析失败");
            // Parse errors from MiniExcel, and failures while saving rows or the session, land
            // here. A UserFriendlyException passes through untouched.
            session.MarkFailed("文件解析失败：" + ex.Message, Clock.Now);
            await _sessionRepository.UpdateAsync(session, autoSave: true);
        }

        return ToDto(session);
    }

    /// <summary>下载按场景生成的模板（列头 + 示例行）。</summary>
    public virtual async Task<IRemoteStreamContent> DownloadTemplateAsync(string scene)
    {
        var handler = _handlers.FirstOrDefault(h => h.Scene == scene && h.IsEnabled)
            ?? throw new UserFriendlyException("未知的导入场景：" + scene);
        if (!await CanUseAsync(handler))
        {
            throw new UserFriendlyException("您没有该场景的导入权限");
        }

        // The template holds exactly one example row. MiniExcel writes the dictionary keys as the
        // header row.
        var rows = new List<Dictionary<string, object>>();
        var dataRow = new Dictionary<string, object>();
        foreach (var c in handler.TemplateColumns)
        {
            // Columns appear in TemplateColumns order. A later duplicate header overwrites an
            // earlier one's example.
            dataRow[c.Header] = c.Example;
        }
        rows.Add(dataRow);

        var stream = new MemoryStream();
        await stream.SaveAsAsync(rows);
        // The stream is rewound so the reader starts at the first byte. It is not disposed here,
        // because the returned content owns it.
        stream.Seek(0, SeekOrigin.Begin);
        return new RemoteStreamContent(stream, $"{handler.DisplayName}导入模板.xlsx",
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>按模板列取值（缺列给空串），单元格值统一转字符串。</summary>
    private static Dictionary<string, string> NormalizeCells(IReadOnlyList<ImportTemplateColumn> columns,
        IDictionary<string, object> raw, Dictionary<string, string> headerIndex)
    {
        var cells = new Dictionary<string, string>();
        foreach (var col in columns)
        {
            // A row missing this key leaves value null, which becomes an empty string.
            raw.TryGetValue(headerIndex[NormalizeHeader(col.Header)], out var value);
            cells[col.Header] = CellToString(value);
        }
        return cells;
    }

    /// <summary>列头归一化：去首尾空格 + 全角/半角一致（NFKC 子集：ASCII 区 + 空格）。</summary>
    private static string NormalizeHeader(string? header)
    {
        // Null, empty and all-whitespace headers all map to an empty key, so they group together
        // in the header index.
        if (string.IsNullOrWhiteSpace(header))
        {
            return string.Empty;
        }
        var sb = new System.Text.StringBuilder(header.Length);
        foreach (var ch in header.Trim())
        {
            // 全角 ASCII 可打印字符（U+FF01 ~ U+FF5E）→ 半角；全角空格 → 半角空格
            sb.Append(ch switch
            {
                >= '！' and <= '～' => (char)(ch - 0xFEE0),
                '　' => ' ',
                _ => ch
            });
        }
        // The second Trim removes spaces produced by converting full-width spaces at the edges.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Turns a MiniExcel cell value into the string the handler receives. Text is trimmed and null
    /// becomes empty.
    /// </summary>
    private static string CellToString(object? value)
    {
        return value switch
        {
            null => string.Empty,
            // 日期按"仅有效部分"输出：纯日期 yyyy-MM-dd；带时间 yyyy-MM-dd HH:mm:ss，避免虚构 00:00 干扰 handler 解析
            DateTime d when d.TimeOfDay != TimeSpan.Zero => d.ToString("yyyy-MM-dd HH:mm:ss"),
            DateTime d => d.ToString("yyyy-MM-dd"),
            _ => value.ToString()?.Trim() ?? string.Empty
        };
    }

    private static string BuildSummary(Dictionary<string, string> cells)
    {
        // 统一分号，避免与单元格内逗号（如人名清单）冲突
        var summary = string.Join("；", cells.Where(kv => !string.IsNullOrWhiteSpace(kv.Value)).Select(kv => kv.Key + ":" + kv.Value));
        // The summary is cut to its first 500 characters.
        return summary.Length <= 500 ? summary : summary[..500];
    }

    private async Task<bool> CanUseAsync(IImportHandler handler)
    {
        // Each handler's RequiredPermission is evaluated as an authorization policy against the
        // current principal.
        var result = await _authorizationService.AuthorizeAsync(_principalAccessor.Principal, handler.RequiredPermission);
        return result.Succeeded;
    }

    /// <summary>
    /// Copies the session's fields one to one, with no further lookups.
    /// </summary>
    private static ImportSessionDto ToDto(ImportSession s)
    {
        return new ImportSessionDto
        {
            Id = s.Id,
            TenantId = s.TenantId,
            Scene = s.Scene,
            FileName = s.FileName,
            Status = s.Status,
            TotalRows = s.TotalRows,
            SuccessRows = s.SuccessRows,
            FailedRows = s.FailedRows,
            CreationTime = s.CreationTime,
            CompletionTime = s.CompletionTime,
            ErrorMessage = s.ErrorMessage
        };
    }
}
