/*
 * The system log sink: joined to the host's logging, it queues every warning, error and critical
 * entry as an AppLogEntry (with the request's trace id and path) and writes the queue in batches,
 * off the logging thread, each batch in a unit of work of its own. Entries logged while a batch is
 * written are not queued, so writing never logs itself.
 */
using System.Diagnostics;
using System.Threading.Channels;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Platform.Logging;

[ProviderAlias("AppLog")]
public sealed class AppLogEntryLoggerProvider : ILoggerProvider
{
    private static readonly AsyncLocal<bool> Writing = new();

    private readonly IServiceProvider _services;
    private readonly Channel<AppLogEntry> _queue = Channel.CreateBounded<AppLogEntry>(
        new BoundedChannelOptions(10_000) { FullMode = BoundedChannelFullMode.DropWrite, SingleReader = true });
    private readonly Task _writer;

    public AppLogEntryLoggerProvider(IServiceProvider services)
    {
        _services = services;
        // The writer must not inherit the caller's tenant, user or unit of work.
        using (ExecutionContext.SuppressFlow())
        {
            _writer = Task.Run(WriteLoopAsync);
        }
    }

    public ILogger CreateLogger(string categoryName) => new AppLogEntryLogger(this, categoryName);

    public void Dispose()
    {
        _queue.Writer.TryComplete();
        _writer.Wait(TimeSpan.FromSeconds(5));
    }

    private void Enqueue(LogLevel level, string category, string message, Exception? exception)
    {
        var http = _services.GetService<IHttpContextAccessor>()?.HttpContext;
        _queue.Writer.TryWrite(new AppLogEntry(_services.GetRequiredService<IGuidGenerator>().Create(), _services.GetRequiredService<IClock>().Now,
            level == LogLevel.Critical ? "Fatal" : level.ToString(), http?.TraceIdentifier ?? Activity.Current?.TraceId.ToString(), category,
            http?.Request.Path.Value, message, exception?.ToString()));
    }

    private async Task WriteLoopAsync()
    {
        Writing.Value = true;
        while (await _queue.Reader.WaitToReadAsync())
        {
            var batch = new List<AppLogEntry>();
            while (batch.Count < 200 && _queue.Reader.TryRead(out var entry))
            {
                batch.Add(entry);
            }
            try
            {
                using var scope = _services.CreateScope();
                using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true);
                await scope.ServiceProvider.GetRequiredService<IRepository<AppLogEntry, Guid>>().InsertManyAsync(batch);
                await uow.CompleteAsync();
            }
            catch (Exception)
            {
                // The log store cannot be reached (e.g. during start-up or shutdown): the batch is dropped.
            }
        }
    }

    private sealed class AppLogEntryLogger(AppLogEntryLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning && logLevel != LogLevel.None && !Writing.Value;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                provider.Enqueue(logLevel, category, formatter(state, exception), exception);
            }
        }
    }
}
