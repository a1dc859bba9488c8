/*
 * System monitor tables: metric samples and metric alert rules.
 */
using Microsoft.EntityFrameworkCore;
using RenraTia.Platform.Monitoring;

namespace RenraTia.EntityFrameworkCore;

public partial class RenraTiaDbContext
{
    public DbSet<MetricSample> MetricSamples { get; set; } = null!;
    public DbSet<MetricAlertRule> MetricAlertRules { get; set; } = null!;
}
