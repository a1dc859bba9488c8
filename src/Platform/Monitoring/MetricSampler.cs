/*
 * Takes one resource reading of the current process and, when reachable, of the PostgreSQL
 * database. It stores the reading as a MetricSample tagged with the entry assembly name and the
 * machine name, then deletes samples older than seven days. Process figures are read first,
 * including a half-second CPU measurement, then the database figures. Only after that does a new
 * unit of work insert the sample and purge old rows together. Database and purge failures are
 * absorbed, so a sample is stored whenever the process itself can be read.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Data;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Platform.Monitoring;

/// <summary>资源指标采样器：采当前进程的 CPU/内存/GC/线程 + 数据库连接/体积，库不可达时仍采进程指标。 落库后清理 7 天以前的样本，表体积有界。 多实例部署时每台独立记录，按来源进程区分。</summary>
public class MetricSampler : IMetricSampler, ITransientDependency
{
    private readonly IRepository<MetricSample, Guid> _repository;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IReadOnlyQueryExecutor _queryExecutor;
    private readonly IGuidGenerator _guidGenerator;
    private readonly IClock _clock;
    private readonly ILogger<MetricSampler> _logger;

    public MetricSampler(
        IRepository<MetricSample, Guid> repository,
        IUnitOfWorkManager unitOfWorkManager,
        IReadOnlyQueryExecutor queryExecutor,
        IGuidGenerator guidGenerator,
        IClock clock,
        ILogger<MetricSampler> logger)
    {
        _repository = repository;
        _unitOfWorkManager = unitOfWorkManager;
        _queryExecutor = queryExecutor;
        _guidGenerator = guidGenerator;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>采样一次并落库（可采数据库就采，采不到就只记进程指标）；落库后清 7 天以前的样本。 CPU 差值要求有前后时间差，方法里包含约 0.5 秒的小延迟。</summary>
    public async Task<MetricSampleDto> SampleAsync(CancellationToken cancellationToken = default)
    {
        // The timestamp is taken before the half-second CPU delay, so SampledAt marks the start of
        // the measurement, and the purge cutoff is based on it too.
        var now = _clock.Now;
        Process process = Process.GetCurrentProcess();
        // Refresh discards cached process data, so the working set, thread count and CPU time read
        // below are current.
        process.Refresh();

        // 差值采样：两次 TotalProcessorTime 之差 ÷（墙钟差 × 核数）。
        double cpuPercent = await SampleCpuPercentAsync(process);

        // 数据库连接数 / 库体积：在连得上数据库的实例上采真实值，采不到记为未知，不影响进程指标落库。
        (int? dbConnections, long? dbSizeMb) = await ReadDatabaseStatsAsync(cancellationToken);

        var sample = new MetricSample(
            _guidGenerator.Create(),
            now,
            source: ResolveSource(),
            machineName: Environment.MachineName,
            cpuPercent: cpuPercent,
            workingSetMb: process.WorkingSet64 / 1024 / 1024,
            gcHeapMb: GC.GetTotalMemory(false) / 1024 / 1024,
            threadCount: process.Threads.Count,
            dbConnections: dbConnections,
            dbSizeMb: dbSizeMb);

        using var uow = _unitOfWorkManager.Begin(requiresNew: true);
        await _repository.InsertAsync(sample, cancellationToken: cancellationToken);
        // The purge runs after the insert inside the same unit of work. Its own errors are caught
        // so that the insert can still commit.
        await PurgeExpiredAsync(now, cancellationToken);
        await uow.CompleteAsync(cancellationToken);
        return ToDto(sample);
    }

    /// <summary>过期清理：只删 7 天以前的样本，表体积在采样与清理之间有界。</summary>
    private async Task PurgeExpiredAsync(DateTime now, CancellationToken cancellationToken)
    {
        // Samples stamped exactly at the cutoff are kept, since only strictly older rows are
        // removed.
        var cutoff = now.AddDays(-7);
        try
        {
            await _repository.DeleteAsync(x => x.SampledAt < cutoff, cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            // 清理失败不能连累样本落库，下次采样再试。
            _logger.LogWarning(ex, "指标采样清理过期数据失败（忽略，下次采样再试）");
        }
    }

    /// <summary>两次 TotalProcessorTime 之差 ÷（墙钟差 × 核数）。</summary>
    private static async Task<double> SampleCpuPercentAsync(Process process)
    {
        try
        {
            TimeSpan startCpu = process.TotalProcessorTime;
            DateTime startWall = DateTime.UtcNow;
            await Task.Delay(500);
            process.Refresh();
            // Both differences are taken with TotalSeconds, so the ratio below has no unit.
            double cpuSeconds = (process.TotalProcessorTime - startCpu).TotalSeconds;
            double wallSeconds = (DateTime.UtcNow - startWall).TotalSeconds;
            // Guards against dividing by zero if the wall clock did not move forward.
            if (wallSeconds <= 0)
            {
                return 0;
            }

            // Dividing by the core count puts full use of every core at 100, e.g. 0.2 s of CPU
            // over 0.5 s of wall time on 4 cores gives 0.2 / 2 * 100 = 10.0.
            return Math.Round(cpuSeconds / (wallSeconds * Environment.ProcessorCount) * 100, 1);
        }
        catch (Exception)
        {
            // 读不到进程 CPU 时间：记 0。
            return 0;
        }
    }

    /// <summary>数据库连接数（本库 backend 数）与库体积（MB），采不到都记 null。</summary>
    private async Task<(int? dbConnections, long? dbSizeMb)> ReadDatabaseStatsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // count(*) over pg_stat_activity counts every backend on this database, including the
            // connection running this query.
            int? connections = await _queryExecutor.ExecuteScalarAsync<int?>(
                "SELECT count(*) FROM pg_stat_activity WHERE datname = current_database()",
                cancellationToken: cancellationToken);

            // The division happens in SQL on integers, so the size is truncated to whole MB.
            long? dbSize = await _queryExecutor.ExecuteScalarAsync<long?>(
                "SELECT pg_database_size(current_database()) / 1024 / 1024",
                cancellationToken: cancellationToken);

            // Both queries share one try, so a failure in the second also discards the first count
            // and both values come back null.
            return (connections, dbSize);
        }
        catch (Exception)
        {
            // 数据库不可达：跳过，进程指标照常落库。
            return (null, null);
        }
    }

    /// <summary>来源进程名（按进程名区分多实例）：优先取入口程序集名，去掉 RenraTia. 前缀，截 64 字符。</summary>
    private static string ResolveSource()
    {
        // Falls back from the entry assembly, which can be null, to the executing assembly and
        // then to "unknown".
        var name = Assembly.GetEntryAssembly()?.GetName().Name
                   ?? Assembly.GetExecutingAssembly().GetName().Name
                   ?? "unknown";
        if (name.StartsWith("RenraTia.", StringComparison.Ordinal))
        {
            // Strips only a leading prefix, e.g. RenraTia.HttpApi.Host becomes HttpApi.Host.
            name = name["RenraTia.".Length..];
        }

        return name.Length <= 64 ? name : name[..64];
    }

    /// <summary>
    /// Field-for-field copy into the DTO. It is public and static, so any stored sample can be
    /// mapped without an instance.
    /// </summary>
    public static MetricSampleDto ToDto(MetricSample s) => new()
    {
        Id = s.Id,
        SampledAt = s.SampledAt,
        Source = s.Source,
        MachineName = s.MachineName,
        CpuPercent = s.CpuPercent,
        WorkingSetMb = s.WorkingSetMb,
        GcHeapMb = s.GcHeapMb,
        ThreadCount = s.ThreadCount,
        DbConnections = s.DbConnections,
        DbSizeMb = s.DbSizeMb
    };
}
