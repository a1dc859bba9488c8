/*
 * Builds trend chart data for a chosen window. It validates the range, derives a bucket size and
 * count, aligns the last bucket to the current time, loads every sample in the window once, and
 * averages them per source and per bucket. Each series has one slot per bucket, left null where a
 * source has no samples, so all series line up with the shared labels. The newest sample time is
 * fetched separately from the whole table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Monitoring;

/// <summary>资源指标趋势读取器：拉时间窗内全部实例的样本，按来源分时序、按统计粒度分桶对齐，供监控前端画 CPU / 内存（进程 RSS + GC 托管堆）/ 数据库连接数的趋势图，每条时序标明来源实例。 数据库连接数按「采得到数的采样点」取平均，缺失不算 0，避免拉低均值。</summary>
public class MetricTrendReader : IMetricTrendReader, ITransientDependency
{
    private readonly IRepository<MetricSample, Guid> _repository;
    private readonly IAsyncQueryableExecuter _asyncExecuter;
    private readonly IClock _clock;

    public MetricTrendReader(
        IRepository<MetricSample, Guid> repository,
        IAsyncQueryableExecuter asyncExecuter,
        IClock clock)
    {
        _repository = repository;
        _asyncExecuter = asyncExecuter;
        _clock = clock;
    }

    /// <summary>按时间窗返回分时序 + 按统计粒度对齐的时间标签（分钟级桶，桶均 = 实际落库采样点的平均）；rangeHours 非法取 24。 统计窗口含当前所在桶内已落库的点。</summary>
    public async Task<MonitorTrendDto> ReadAsync(int rangeHours, CancellationToken cancellationToken = default)
    {
        if (!MetricSampleConsts.RangeHours.Contains(rangeHours))
        {
            // Any range not listed in MetricSampleConsts.RangeHours falls back to 24 hours instead
            // of raising an error.
            rangeHours = 24;
        }

        var bucketMinutes = MetricSampleConsts.ResolveBucketMinutes(rangeHours);
        // Integer division; for example, 24 hours with a 30-minute bucket gives 48 buckets.
        var bucketCount = rangeHours * 60 / bucketMinutes;
        DateTime now = _clock.Now;

        // 对齐到最近一桶的起点（向下取整）：最后一桶 = 当前时间落入的那一桶。
        DateTime lastBucket = TruncateToBucket(now, bucketMinutes);
        // Steps back bucketCount - 1 buckets from the current one. For example, lastBucket 14:45
        // with 15-minute buckets and 96 buckets gives 14:45 minus 1425 minutes, which is 15:00 the
        // previous day.
        DateTime from = lastBucket.AddMinutes(-bucketMinutes * (bucketCount - 1));

        // IntervalMinutes and RetentionDays are fixed values here; they are not read from the
        // sampler or the purge.
        var dto = new MonitorTrendDto
        {
            RangeHours = rangeHours,
            BucketMinutes = bucketMinutes,
            From = from,
            To = lastBucket,
            IntervalMinutes = 5,
            RetentionDays = 7
        };

        // 桶的时间标签：只给 MM-dd HH:mm（分钟级）。
        for (var i = 0; i < bucketCount; i++)
        {
            dto.Labels.Add(from.AddMinutes(bucketMinutes * i).ToString("MM-dd HH:mm"));
        }

        IQueryable<MetricSample> queryable = await _repository.GetQueryableAsync();
        List<MetricSample> samples = await _asyncExecuter.ToListAsync(
            queryable.Where(x => x.SampledAt >= from && x.SampledAt <= now),
            cancellationToken);

        dto.SampleCount = samples.Count;

        // 「最近采样」单独取 TOP 1：窗口无点时也能拿到窗口之前的最后一次采样时间，
        // 而不是停在窗口内的末尾点上。
        MetricSample? last = await _asyncExecuter.FirstOrDefaultAsync(
            queryable.OrderByDescending(x => x.SampledAt).Take(1),
            cancellationToken);
        dto.LastSampleTime = last?.SampledAt;

        dto.Series = Aggregate(samples, from, bucketMinutes, bucketCount);
        return dto;
    }

    /// <summary>把样本按实例分组，按桶索引取均值——不补 0（库可能根本没采集过，补 0 会画出一条假线）。 数据库连接数按「采得到数的采样点」取平均：缺失 ≠ 0，补 0 会把均值拉低。</summary>
    public static List<MonitorTrendSeriesDto> Aggregate(
        IEnumerable<MetricSample> samples, DateTime from, int bucketMinutes, int bucketCount)
    {
        var result = new List<MonitorTrendSeriesDto>();
        // Samples are keyed by source and bucket index, and out-of-window indexes (-1) are
        // dropped. They are then regrouped per source and ordered ordinally, so series order stays
        // stable between calls.
        foreach (IGrouping<string, IGrouping<(string Source, int Index), MetricSample>> group in samples
                     .GroupBy(s => (s.Source, Index: IndexOf(s.SampledAt, from, bucketMinutes, bucketCount)))
                     .Where(g => g.Key.Index >= 0 && g.Key.Index < bucketCount)
                     .GroupBy(g => g.Key.Source)
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var series = new MonitorTrendSeriesDto
            {
                Source = group.Key,
                Cpu = Empty<double?>(bucketCount),
                WorkingSetMb = Empty<long?>(bucketCount),
                GcHeapMb = Empty<long?>(bucketCount),
                DbConnections = Empty<int?>(bucketCount)
            };

            foreach (IGrouping<(string Source, int Index), MetricSample> bucket in group)
            {
                var i = bucket.Key.Index;
                // Math.Round without a mode rounds midpoints to the even neighbour.
                series.Cpu[i] = Math.Round(bucket.Average(x => x.CpuPercent), 1);
                // The memory averages are rounded to whole MB, e.g. 150 and 151 average 150.5 and
                // round to 150.
                series.WorkingSetMb[i] = (long)Math.Round(bucket.Average(x => x.WorkingSetMb));
                series.GcHeapMb[i] = (long)Math.Round(bucket.Average(x => x.GcHeapMb));
                List<int> connections = bucket.Where(x => x.DbConnections.HasValue).Select(x => x.DbConnections!.Value).ToList();
                series.DbConnections[i] = connections.Count > 0 ? (int?)Math.Round(connections.Average()) : null;
            }

            result.Add(series);
        }

        return result;
    }

    /// <summary>把时间向下取整到所在粒度的起点。</summary>
    public static DateTime TruncateToBucket(DateTime time, int bucketMinutes)
    {
        var minutesOfDay = time.Hour * 60 + time.Minute;
        // Buckets align to midnight of the time's own day. For example, 14:47 with 15 minutes is
        // minute 887, and 887 % 15 = 2, so the result is 885, which is 14:45. Seconds are dropped
        // and the DateTime Kind is kept.
        var truncated = minutesOfDay - minutesOfDay % bucketMinutes;
        return new DateTime(time.Year, time.Month, time.Day, truncated / 60, truncated % 60, 0, time.Kind);
    }

    /// <summary>采样点落在哪一桶（越界返回 -1）。</summary>
    public static int IndexOf(DateTime sampledAt, DateTime from, int bucketMinutes, int bucketCount)
    {
        // For example, with from at 15:00 and 15-minute buckets, a sample at 15:29 has an offset
        // of 29 and lands in bucket 1. Offsets of bucketMinutes * bucketCount or more return -1.
        var offset = (sampledAt - from).TotalMinutes;
        if (offset < 0)
        {
            return -1;
        }

        var index = (int)(offset / bucketMinutes);
        return index < bucketCount ? index : -1;
    }

    private static List<T?> Empty<T>(int count)
    {
        var list = new List<T?>(count);
        for (var i = 0; i < count; i++)
        {
            // default is null for the nullable types the callers pass, so each slot starts empty
            // rather than at zero.
            list.Add(default);
        }

        return list;
    }
}
