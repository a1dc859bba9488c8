/*
 * One entry of the application's own log (warnings and errors), written by the host's logging sink
 * and read by the system log pages.
 */
using Volo.Abp.Domain.Entities;

namespace RenraTia.Platform.Logging;

public class AppLogEntry : BasicAggregateRoot<Guid>
{
    public virtual DateTime Timestamp { get; protected set; }
    /// <summary>Verbose, Debug, Information, Warning, Error or Fatal.</summary>
    public virtual string Level { get; protected set; } = null!;
    public virtual string? TraceId { get; protected set; }
    public virtual string? Logger { get; protected set; }
    public virtual string? RequestPath { get; protected set; }
    public virtual string Message { get; protected set; } = null!;
    public virtual string? Exception { get; protected set; }

    protected AppLogEntry()
    {
    }

    public AppLogEntry(Guid id, DateTime timestamp, string level, string? traceId, string? logger, string? requestPath, string message, string? exception)
        : base(id)
    {
        Timestamp = timestamp;
        Level = level;
        TraceId = traceId;
        Logger = logger;
        RequestPath = requestPath;
        Message = message;
        Exception = exception;
    }
}
