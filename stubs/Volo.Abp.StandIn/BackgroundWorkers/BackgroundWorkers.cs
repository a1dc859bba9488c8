/*
 * Stand-in for Volo.Abp.BackgroundWorkers and Volo.Abp.Threading's AbpAsyncTimer: periodic workers
 * that start with the application and stop with it; each tick runs in its own service scope.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Volo.Abp.Threading
{
    public class AbpAsyncTimer : ITransientDependency
    {
        private Timer? _timer;
        private volatile bool _running;

        public Func<AbpAsyncTimer, Task> Elapsed { get; set; } = _ => Task.CompletedTask;
        public int Period { get; set; }
        public bool RunOnStart { get; set; }
        public ILogger<AbpAsyncTimer> Logger { get; set; } = NullLogger<AbpAsyncTimer>.Instance;

        /// <summary>
        /// Unlike ABP's timer, which throws when Period is not above zero, this Start accepts any
        /// Period. When RunOnStart is false, it passes Period to Timer as the first delay.
        /// </summary>
        public void Start()
        {
            _running = true;
            _timer = new Timer(async _ => await TickAsync(), null, RunOnStart ? 0 : Period, Timeout.Infinite);
        }

        public void Stop()
        {
            _running = false;
            _timer?.Dispose();
            _timer = null;
        }

        private async Task TickAsync()
        {
            try
            {
                await Elapsed(this);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Background timer tick failed");
            }
            finally
            {
                if (_running)
                {
                    _timer?.Change(Period, Timeout.Infinite);
                }
            }
        }
    }
}

namespace Volo.Abp.BackgroundWorkers
{
    public class AbpBackgroundWorkerOptions
    {
        public bool IsEnabled { get; set; } = true;
    }

    public interface IBackgroundWorker : ISingletonDependency
    {
        Task StartAsync(CancellationToken cancellationToken = default);
        Task StopAsync(CancellationToken cancellationToken = default);
    }

    public abstract class BackgroundWorkerBase : IBackgroundWorker
    {
        public IServiceProvider ServiceProvider { get; set; } = default!;
        public ILogger Logger { get; set; } = NullLogger.Instance;
        protected CancellationTokenSource StoppingTokenSource { get; } = new();
        protected CancellationToken StoppingToken => StoppingTokenSource.Token;

        public virtual Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        public virtual Task StopAsync(CancellationToken cancellationToken = default)
        {
            StoppingTokenSource.Cancel();
            return Task.CompletedTask;
        }
    }

    public class PeriodicBackgroundWorkerContext
    {
        public IServiceProvider ServiceProvider { get; }
        public CancellationToken CancellationToken { get; }

        public PeriodicBackgroundWorkerContext(IServiceProvider serviceProvider, CancellationToken cancellationToken = default)
        {
            ServiceProvider = serviceProvider;
            CancellationToken = cancellationToken;
        }
    }

    public abstract class AsyncPeriodicBackgroundWorkerBase : BackgroundWorkerBase
    {
        protected IServiceScopeFactory ServiceScopeFactory { get; }
        protected AbpAsyncTimer Timer { get; }

        protected AsyncPeriodicBackgroundWorkerBase(AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory)
        {
            ServiceScopeFactory = serviceScopeFactory;
            Timer = timer;
            Timer.Elapsed = _ => DoWorkInScopeAsync();
        }

        public override async Task StartAsync(CancellationToken cancellationToken = default)
        {
            await base.StartAsync(cancellationToken);
            Timer.Start();
        }

        public override async Task StopAsync(CancellationToken cancellationToken = default)
        {
            Timer.Stop();
            await base.StopAsync(cancellationToken);
        }

        /// <summary>Runs one tick now, in a new scope (the timer calls this too).</summary>
        public virtual async Task DoWorkInScopeAsync()
        {
            using var scope = ServiceScopeFactory.CreateScope();
            try
            {
                await DoWorkAsync(new PeriodicBackgroundWorkerContext(scope.ServiceProvider, StoppingToken));
            }
            catch (Exception ex)
            {
                // This only logs, through a logger taken from the scope, so the error is dropped
                // when no ILoggerFactory is registered. ABP's worker also reports the exception to
                // its exception notifier.
                scope.ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger(GetType()).LogError(ex, "Background worker {Worker} failed", GetType().Name);
            }
        }

        protected abstract Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext);
    }

    public interface IBackgroundWorkerManager
    {
        Task AddAsync(IBackgroundWorker worker, CancellationToken cancellationToken = default);
        Task StopAsync(CancellationToken cancellationToken = default);
    }

    public class BackgroundWorkerManager : IBackgroundWorkerManager, ISingletonDependency, IDisposable
    {
        private readonly List<IBackgroundWorker> _workers = [];
        private readonly IOptions<AbpBackgroundWorkerOptions> _options;

        public BackgroundWorkerManager(IOptions<AbpBackgroundWorkerOptions> options)
        {
            _options = options;
        }

        /// <summary>
        /// This starts the worker at once whenever IsEnabled is set. ABP's manager starts an added
        /// worker only once the manager itself is running.
        /// </summary>
        public async Task AddAsync(IBackgroundWorker worker, CancellationToken cancellationToken = default)
        {
            _workers.Add(worker);
            if (_options.Value.IsEnabled)
            {
                await worker.StartAsync(cancellationToken);
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            foreach (var worker in _workers)
            {
                await worker.StopAsync(cancellationToken);
            }
            _workers.Clear();
        }

        public void Dispose() => StopAsync().GetAwaiter().GetResult();
    }

    public static class BackgroundWorkersApplicationInitializationContextExtensions
    {
        public static async Task<ApplicationInitializationContext> AddBackgroundWorkerAsync<TWorker>(
            this ApplicationInitializationContext context, CancellationToken cancellationToken = default)
            where TWorker : IBackgroundWorker
        {
            var worker = context.ServiceProvider.GetRequiredService<TWorker>();
            await context.ServiceProvider.GetRequiredService<IBackgroundWorkerManager>().AddAsync(worker, cancellationToken);
            return context;
        }
    }
}
