/*
 * Platform tables: scheduled jobs and their runs, export jobs, AI invocations.
 */
using Microsoft.EntityFrameworkCore;
using RenraTia.Platform;
using RenraTia.Platform.Ai;
using RenraTia.Platform.Exporting;

namespace RenraTia.EntityFrameworkCore;

public partial class RenraTiaDbContext
{
    public DbSet<ScheduledJob> ScheduledJobs { get; set; } = null!;
    public DbSet<ScheduledJobRun> ScheduledJobRuns { get; set; } = null!;
    public DbSet<ExportJob> ExportJobs { get; set; } = null!;
    public DbSet<AiInvocation> AiInvocations { get; set; } = null!;
}
