/*
 * The program's own metrics (System.Diagnostics.Metrics, meter "RenraTia").
 */
using System.Diagnostics.Metrics;

namespace RenraTia.Platform.Telemetry;

public static class RenraTiaTelemetry
{
    public static readonly Meter Meter = new("RenraTia");

    /// <summary>Operations snapshots of a tenant taken by the host.</summary>
    public static readonly Counter<long> TenantInspections = Meter.CreateCounter<long>("renratia.tenant_inspections");

    /// <summary>Decisions on student leaves (tag decision: approved, advanced, rejected, cancelled).</summary>
    public static readonly Counter<long> LeaveApprovals = Meter.CreateCounter<long>("renratia.leave_approvals");
}
