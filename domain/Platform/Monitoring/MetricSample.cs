/*
 * One resource reading of a process (host-wide time series, kept 7 days), and the trend ranges
 * with their bucket sizes.
 */
using Volo.Abp.Domain.Entities;

namespace RenraTia.Platform.Monitoring;

public class MetricSample : BasicAggregateRoot<Guid>
{
    public virtual DateTime SampledAt { get; protected set; }
    public virtual string Source { get; protected set; } = null!;
    public virtual string MachineName { get; protected set; } = null!;
    public virtual double CpuPercent { get; protected set; }
    public virtual long WorkingSetMb { get; protected set; }
    public virtual long GcHeapMb { get; protected set; }
    public virtual int ThreadCount { get; protected set; }
    public virtual int? DbConnections { get; protected set; }
    public virtual long? DbSizeMb { get; protected set; }

    protected MetricSample()
    {
    }

    public MetricSample(Guid id, DateTime sampledAt, string source, string machineName, double cpuPercent,
        long workingSetMb, long gcHeapMb, int threadCount, int? dbConnections, long? dbSizeMb) : base(id)
    {
        SampledAt = sampledAt;
        Source = source;
        MachineName = machineName;
        CpuPercent = cpuPercent;
        WorkingSetMb = workingSetMb;
        GcHeapMb = gcHeapMb;
        ThreadCount = threadCount;
        DbConnections = dbConnections;
        DbSizeMb = dbSizeMb;
    }
}

public static class MetricSampleConsts
{
    /// <summary>The trend windows offered, in hours.</summary>
    public static readonly int[] RangeHours = [1, 6, 24, 72, 168];

    /// <summary>Bucket size of a window: 1 h by 5 min, 6 h by 15 min, 24 h by 30 min, 3 days by 1 h, 7 days by 3 h.</summary>
    public static int ResolveBucketMinutes(int rangeHours) => rangeHours switch
    {
        <= 1 => 5,
        <= 6 => 15,
        <= 24 => 30,
        <= 72 => 60,
        _ => 180
    };
}
