/*
 * Reads trend data for a window given in hours and returns a MonitorTrendDto.
 */
namespace RenraTia.Platform.Monitoring;

/// <summary>
/// 指标趋势读取器：从时序表查询并聚合为趋势点列表。
/// </summary>
public interface IMetricTrendReader
{
    Task<MonitorTrendDto> ReadAsync(int rangeHours, CancellationToken cancellationToken = default);
}
