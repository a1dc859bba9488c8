/*
 * Builds the system monitoring snapshot from several sources. Process and runtime figures are read
 * directly, and CPU usage is sampled over a short wait. The user, tenant and notice counts double
 * as the database connectivity test, and disk sizes, PostgreSQL session and size figures, and
 * scheduled job health are added after them. Each source is wrapped so that a failure leaves
 * zeros, empty lists or defaults instead of failing the request, and database statistics are
 * skipped when the counts failed. Trend data and on-demand samples are passed straight through to
 * the injected reader and sampler.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Data;
using RenraTia.Platform.Monitoring;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.TenantManagement;

namespace RenraTia.Platform;

/// <summary>
/// 系统监测 AppService：服务器资源 + ABP 框架元数据 + 数据库实时指标 + 业务概览计数。
/// 部分数据（磁盘等）受运行环境限制，失败时降级返回 0/空，不阻塞主仪表盘。
/// </summary>
[Authorize("RenraTia.SystemMonitor")]
public class MonitorAppService : RenraTiaAppService, IMonitorAppService
{
    private readonly IConfiguration _configuration;
    private readonly IIdentityUserRepository _userRepository;
    private readonly IRepository<Tenant, Guid> _tenantRepository;
    private readonly IRepository<SysNotice, Guid> _noticeRepository;
    private readonly IRepository<ScheduledJob, Guid> _jobRepository;
    private readonly IReadOnlyQueryExecutor _queryExecutor;
    private readonly IMetricTrendReader _trendReader;
    private readonly IMetricSampler _metricSampler;

    public MonitorAppService(
        IConfiguration configuration,
        IIdentityUserRepository userRepository,
        IRepository<Tenant, Guid> tenantRepository,
        IRepository<SysNotice, Guid> noticeRepository,
        IRepository<ScheduledJob, Guid> jobRepository,
        IReadOnlyQueryExecutor queryExecutor,
        IMetricTrendReader trendReader,
        IMetricSampler metricSampler)
    {
        _configuration = configuration;
        _userRepository = userRepository;
        _tenantRepository = tenantRepository;
        _noticeRepository = noticeRepository;
        _jobRepository = jobRepository;
        _queryExecutor = queryExecutor;
        _trendReader = trendReader;
        _metricSampler = metricSampler;
    }

    /// <summary>
    /// The order matters: FillDatabaseStatsAsync reads DatabaseConnected, so the count block must
    /// run first. The CPU sample also blocks for about half a second before any database work
    /// starts.
    /// </summary>
    public virtual async Task<SystemInfoDto> GetAsync()
    {
        var process = System.Diagnostics.Process.GetCurrentProcess();
        var dto = new SystemInfoDto
        {
            MachineName = Environment.MachineName,
            OsDescription = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            FrameworkDescription = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            ProcessorCount = Environment.ProcessorCount,
            WorkingSetMb = process.WorkingSet64 / 1024 / 1024,
            UptimeSeconds = (long)(DateTime.Now - process.StartTime).TotalSeconds,
            AbpVersion = typeof(Volo.Abp.Modularity.AbpModule).Assembly.GetName().Version?.ToString() ?? "unknown",
            DatabaseName = ResolveDatabaseName(),
            ServerTime = DateTime.Now,
            // === 运行时/进程指标 ===
            PrivateMemoryMb = process.PrivateMemorySize64 / 1024 / 1024,
            GcHeapMb = GC.GetTotalMemory(forceFullCollection: false) / 1024 / 1024,
            TotalAllocatedMb = GC.GetTotalAllocatedBytes(precise: false) / 1024 / 1024,
            GcGen0Collections = GC.CollectionCount(0),
            GcGen1Collections = GC.CollectionCount(1),
            GcGen2Collections = GC.CollectionCount(2),
            ThreadPoolThreads = System.Threading.ThreadPool.ThreadCount,
            ProcessThreads = process.Threads.Count,
            CpuUsedSeconds = process.TotalProcessorTime.TotalSeconds
        };

        // Runs synchronously and holds the calling thread for about 500 ms inside
        // SampleCpuPercent.
        dto.CpuPercent = SampleCpuPercent(process);

        try
        {
            dto.TotalUsers = await _userRepository.GetCountAsync();
            dto.TotalTenants = await _tenantRepository.GetCountAsync();
            dto.TotalNotices = await _noticeRepository.GetCountAsync();
            // DatabaseConnected becomes true only after all three counts succeed; if a later count
            // fails, earlier counts stay filled in but the flag is false.
            dto.DatabaseConnected = true;
        }
        catch (Exception)
        {
            dto.DatabaseConnected = false;
        }

        dto.Disks = ReadDisks();
        await FillDatabaseStatsAsync(dto);
        await FillJobsAsync(dto);

        return dto;
    }

    /// <summary>
    /// A null input passes 0 hours to the reader.
    /// </summary>
    public virtual Task<MonitorTrendDto> GetTrendAsync(MonitorTrendInput input)
    {
        // 只读历史滑窗：按 RangeHours 参数读，不产生真实系统调用（不重复采样）。
        return _trendReader.ReadAsync(input?.RangeHours ?? 0);
    }

    public virtual Task<MetricSampleDto> SampleNowAsync()
    {
        // 立即强制产出一份指标样本并返回最新值。
        return _metricSampler.SampleAsync();
    }

    /// <summary>
    /// The percentage is this process's CPU time over the wait divided by wall time multiplied by
    /// core count; for example 0.4 s of CPU in 0.5 s on 4 cores gives 0.4 / (0.5 × 4) × 100 = 20.0.
    /// Any failure returns 0.
    /// </summary>
    private static double SampleCpuPercent(System.Diagnostics.Process process)
    {
        try
        {
            var beforeCpu = process.TotalProcessorTime;
            var beforeTime = DateTime.UtcNow;
            System.Threading.Thread.Sleep(500);
            // Refresh discards cached process information before the second CPU reading.
            process.Refresh();
            var cpuUsed = (process.TotalProcessorTime - beforeCpu).TotalSeconds;
            var elapsed = (DateTime.UtcNow - beforeTime).TotalSeconds;
            return Math.Round(cpuUsed / (elapsed * Environment.ProcessorCount) * 100, 1);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private static System.Collections.Generic.List<DiskInfoDto> ReadDisks()
    {
        var result = new System.Collections.Generic.List<DiskInfoDto>();
        try
        {
            foreach (var drive in System.IO.DriveInfo.GetDrives())
            {
                // Drives that are not ready and optical drives are skipped before their sizes are
                // read.
                if (!drive.IsReady || drive.DriveType == System.IO.DriveType.CDRom)
                {
                    continue;
                }
                // Linux 下跳过容器挂载卷（/dev /sys /proc /run /snap /boot/efi），只保留业务磁盘。
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux)
                    && (drive.Name.StartsWith("/dev") || drive.Name.StartsWith("/sys") || drive.Name.StartsWith("/proc")
                        || drive.Name.StartsWith("/run") || drive.Name.StartsWith("/snap") || drive.Name.StartsWith("/boot/efi")))
                {
                    continue;
                }
                try
                {
                    // Integer division truncates to whole GB, so 499.9 GB is shown as 499. The
                    // percentage uses the truncated values: total 500 and free 123 give 377 × 100
                    // / 500 = 75.4, which rounds to 75. A volume under 1 GB has total 0 and
                    // reports 0 percent.
                    var totalGb = drive.TotalSize / 1024 / 1024 / 1024;
                    var freeGb = drive.AvailableFreeSpace / 1024 / 1024 / 1024;
                    result.Add(new DiskInfoDto
                    {
                        Drive = drive.Name,
                        TotalGb = totalGb,
                        FreeGb = freeGb,
                        UsedPercent = totalGb > 0 ? (int)Math.Round((decimal)(totalGb - freeGb) * 100 / totalGb) : 0
                    });
                }
                catch (Exception)
                {
                    // 个别卷不可读时忽略
                }
            }
        }
        catch (Exception)
        {
            // 磁盘信息获取失败时忽略
        }
        return result;
    }

    /// <summary>
    /// 数据库实时统计：当前活动会话数 / 最大连接数 / 库体积（仅 PostgreSQL 生效）。
    /// 任一查询失败不影响其余指标与页面主体渲染。
    /// </summary>
    private async Task FillDatabaseStatsAsync(SystemInfoDto dto)
    {
        // 数据库不可达时整体降级，避免指标页因慢查询/超时阻塞主仪表盘。
        if (!dto.DatabaseConnected)
        {
            return;
        }

        try
        {
            // Counts sessions connected to the current database; a null scalar becomes 0. If any
            // of these three queries throws, the values already set stay and the rest remain 0.
            dto.DatabaseConnections = await _queryExecutor.ExecuteScalarAsync<int?>(
                "SELECT count(*) FROM pg_stat_activity WHERE datname = current_database()") ?? 0;

            var maxConnectionsText = await _queryExecutor.ExecuteScalarAsync<string>(
                "SELECT current_setting('max_connections')");
            // current_setting returns text, so the value is parsed, and an unparsable value
            // becomes 0.
            dto.DatabaseMaxConnections = int.TryParse(maxConnectionsText, out var maxConnections) ? maxConnections : 0;

            // The size is converted to MB by integer division inside the query.
            dto.DatabaseSizeMb = await _queryExecutor.ExecuteScalarAsync<long?>(
                "SELECT pg_database_size(current_database()) / 1024 / 1024") ?? 0;
        }
        catch (Exception)
        {
            // 数据库元数据查询失败时保留 0，不影响其余指标与页面主体。
        }
    }

    /// <summary>
    /// 定时任务健康度：仅取列表展示字段；
    /// 读取失败时整组忽略，避免任务监控异常拖垮主仪表盘。
    /// </summary>
    private async Task FillJobsAsync(SystemInfoDto dto)
    {
        try
        {
            var jobs = await _jobRepository.GetListAsync();
            var now = DateTime.Now;
            dto.Jobs = jobs
                .OrderBy(x => x.Name)
                .Select(j =>
                {
                    // A job is unhealthy when its last result contains one of the listed failure
                    // words. It is also unhealthy when it is enabled, not running, and its next
                    // run time is more than 10 minutes past; for example, at 12:00 a next run of
                    // 11:45 counts. && binds tighter than ||, so the keyword test and the overdue
                    // test are alternatives.
                    var unhealthy = !string.IsNullOrWhiteSpace(j.LastResult)
                            && (j.LastResult!.Contains("Exception", StringComparison.OrdinalIgnoreCase)
                                || j.LastResult.Contains("失败")
                                || j.LastResult.Contains("错误")
                                || j.LastResult.Contains("未找到", StringComparison.OrdinalIgnoreCase))
                        || (j.IsEnabled && !j.IsRunning && j.NextRunTime.HasValue && j.NextRunTime.Value < now.AddMinutes(-10));
                    // Health is judged on the full result text before it is truncated to 120
                    // characters plus an ellipsis.
                    return new ScheduledJobHealthDto
                    {
                        Id = j.Id,
                        Name = j.Name,
                        JobKey = j.JobKey,
                        CronExpression = j.CronExpression,
                        IsEnabled = j.IsEnabled,
                        IsRunning = j.IsRunning,
                        LastRunTime = j.LastRunTime,
                        NextRunTime = j.NextRunTime,
                        RunCount = j.RunCount,
                        LastResult = j.LastResult?.Length > 120 ? j.LastResult[..120] + "…" : j.LastResult,
                        Unhealthy = unhealthy
                    };
                })
                .ToList();
            // An empty job list counts as healthy. If reading jobs throws, Jobs and JobsHealthy
            // keep the DTO's initial values.
            dto.JobsHealthy = dto.Jobs.All(x => !x.Unhealthy);
        }
        catch (Exception)
        {
            // 任务调度读取失败时忽略，不影响其余指标与页面主体。
        }
    }

    /// <summary>
    /// Returns the first Database or Initial Catalog value together with the host, so
    /// "Host=db1;Database=learn;Password=x" yields "learn @ db1". Other segments such as
    /// credentials are never returned, and "-" is returned when the connection string is blank or
    /// has no database key.
    /// </summary>
    private string ResolveDatabaseName()
    {
        var connectionString = _configuration.GetConnectionString("Default");
        if (connectionString.IsNullOrWhiteSpace())
        {
            return "-";
        }
        // 只暴露库名与非敏感的连接主机，截断完整连接串避免凭据泄露。
        foreach (var segment in connectionString!.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting on the first '=' only keeps any '=' inside a value intact; segments with
            // no '=' are ignored.
            var parts = segment.Split('=', 2);
            if (parts.Length != 2)
            {
                continue;
            }
            var key = parts[0].Trim();
            if (key.Equals("Database", StringComparison.OrdinalIgnoreCase)
                || key.Equals("Initial Catalog", StringComparison.OrdinalIgnoreCase))
            {
                var host = ResolveHost(connectionString);
                return $"{parts[1].Trim()} @ {host}";
            }
        }
        return "-";
    }

    /// <summary>
    /// Scans the same segments for the first Host or Server key and returns "unknown" when neither
    /// is present.
    /// </summary>
    private static string ResolveHost(string connectionString)
    {
        foreach (var segment in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = segment.Split('=', 2);
            if (parts.Length != 2)
            {
                continue;
            }
            var key = parts[0].Trim();
            if (key.Equals("Host", StringComparison.OrdinalIgnoreCase)
                || key.Equals("Server", StringComparison.OrdinalIgnoreCase))
            {
                return parts[1].Trim();
            }
        }
        return "unknown";
    }
}
