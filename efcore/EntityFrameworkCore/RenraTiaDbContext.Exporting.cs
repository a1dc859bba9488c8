/*
 * Import sessions and their rows, report subscriptions (export jobs sit with the platform tables).
 */
using Microsoft.EntityFrameworkCore;
using RenraTia.Platform.Importing;
using RenraTia.Platform.Reporting;

namespace RenraTia.EntityFrameworkCore;

public partial class RenraTiaDbContext
{
    public DbSet<ImportSession> ImportSessions { get; set; } = null!;
    public DbSet<ImportSessionRow> ImportSessionRows { get; set; } = null!;
    public DbSet<ReportSubscription> ReportSubscriptions { get; set; } = null!;
}
