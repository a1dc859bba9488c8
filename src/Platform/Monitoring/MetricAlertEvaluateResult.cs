/*
 * Gathers the counts, latest sample time and free-form notes of one metric alert run, and
 * ToSummary renders them as one line.
 */
using System;
using System.Collections.Generic;

namespace RenraTia.Platform.Monitoring;

/// <summary>规则评估摘要。</summary>
public class MetricAlertEvaluateResult
{
    public int EvaluatedCount { get; set; }

    public int AlertCount { get; set; }

    public int RecoverCount { get; set; }

    /// <summary>本轮评估用到的最新采样时间；库内无采样时为 null（跳过评估）。</summary>
    public DateTime? LatestSampleTime { get; set; }

    public List<string> Notes { get; } = [];

    public string ToSummary()
    {
        var summary = LatestSampleTime.HasValue
            ? $"评估 {EvaluatedCount} 条规则（最新采样 {LatestSampleTime:HH:mm:ss}）：告警 {AlertCount}，恢复 {RecoverCount}"
            : "暂无采样数据，本轮跳过评估";
        // Notes are appended after the summary, joined by full-width semicolons; with no sample
        // time, only the skip message comes before them.
        return Notes.Count == 0 ? summary : $"{summary}；{string.Join("；", Notes)}";
    }
}
