/*
 * Spreadsheet imports: one session per uploaded file and one row per processed data row, and the
 * handler that each import scene (Student, ...) is implemented by.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Importing;

/// <summary>
/// A session starts as Processing and moves to Completed or Failed through Complete or MarkFailed;
/// neither method checks the current status.
/// </summary>
public enum ImportSessionStatus
{
    Processing = 0,
    Completed = 1,
    Failed = 2
}

/// <summary>
/// Only Complete fills in the row totals, so a session that fails keeps zero counts.
/// </summary>
public class ImportSession : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string Scene { get; protected set; } = null!;
    public virtual string FileName { get; protected set; } = null!;
    public virtual ImportSessionStatus Status { get; protected set; }
    public virtual int TotalRows { get; protected set; }
    public virtual int SuccessRows { get; protected set; }
    public virtual int FailedRows { get; protected set; }
    public virtual DateTime? CompletionTime { get; protected set; }
    public virtual string? ErrorMessage { get; protected set; }

    protected ImportSession()
    {
    }

    public ImportSession(Guid id, Guid? tenantId, string scene, string fileName) : base(id)
    {
        TenantId = tenantId;
        Scene = scene;
        FileName = fileName;
        Status = ImportSessionStatus.Processing;
    }

    /// <summary>
    /// Leaves the three row counts untouched, unlike Complete.
    /// </summary>
    public void MarkFailed(string message, DateTime time)
    {
        Status = ImportSessionStatus.Failed;
        ErrorMessage = message;
        CompletionTime = time;
    }

    /// <summary>
    /// The counts are stored exactly as given, with no check that they add up. For example,
    /// Complete(10, 8, 2, now) records 10 total, 8 succeeded and 2 failed.
    /// </summary>
    public void Complete(int totalRows, int successRows, int failedRows, DateTime time)
    {
        Status = ImportSessionStatus.Completed;
        TotalRows = totalRows;
        SuccessRows = successRows;
        FailedRows = failedRows;
        CompletionTime = time;
    }
}

/// <summary>
/// One record per processed data row, linked to its session only by SessionId; unlike the session,
/// it has no creation audit fields.
/// </summary>
public class ImportSessionRow : BasicAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid SessionId { get; protected set; }
    public virtual int RowNumber { get; protected set; }
    public virtual bool Success { get; protected set; }
    public virtual string? Error { get; protected set; }
    public virtual string? Summary { get; protected set; }

    protected ImportSessionRow()
    {
    }

    /// <summary>
    /// The success, error and summary values have the same shape as an ImportRowOutcome, so a
    /// handler's result can be copied straight into this record.
    /// </summary>
    public ImportSessionRow(Guid id, Guid? tenantId, Guid sessionId, int rowNumber, bool success, string? error, string? summary) : base(id)
    {
        TenantId = tenantId;
        SessionId = sessionId;
        RowNumber = rowNumber;
        Success = success;
        Error = error;
        Summary = summary;
    }
}

public interface IImportHandler
{
    string Scene { get; }
    string DisplayName { get; }
    bool IsEnabled { get; }
    /// <summary>The permission needed to import this scene and download its template.</summary>
    string RequiredPermission { get; }
    /// <summary>The most data rows one file may hold.</summary>
    int MaxRows => 1000;
    IReadOnlyList<ImportTemplateColumn> TemplateColumns { get; }
    /// <summary>
    /// Called once for each data row with that row's number and its cell values; the returned
    /// outcome tells whether the row succeeded.
    /// </summary>
    Task<ImportRowOutcome> ProcessRowAsync(int rowNumber, IReadOnlyDictionary<string, string?> cells);
}

/// <summary>
/// required defaults to false and note to null, so a column built from only a header and an example
/// is optional.
/// </summary>
public class ImportTemplateColumn(string header, string example, bool required = false, string? note = null)
{
    public string Header { get; } = header;
    public string Example { get; } = example;
    public bool Required { get; } = required;
    public string? Note { get; } = note;
}

public class ImportRowOutcome
{
    /// <summary>
    /// The private init setters mean outcomes can only be built through Ok and Fail.
    /// </summary>
    public bool Success { get; private init; }
    public string? Error { get; private init; }
    public string? Summary { get; private init; }

    /// <summary>
    /// Ok always carries a summary and never an error.
    /// </summary>
    public static ImportRowOutcome Ok(string summary) => new() { Success = true, Summary = summary };

    /// <summary>
    /// Success keeps its default of false; the summary is optional, so a failed row may carry only
    /// an error.
    /// </summary>
    public static ImportRowOutcome Fail(string error, string? summary = null) => new() { Error = error, Summary = summary };
}
