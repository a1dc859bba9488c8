/*
 * Cross-tenant inspection: one tenant's operations snapshot and the app service interface.
 */
using Volo.Abp.Application.Services;

namespace RenraTia.Platform.Tenancy;

/// <summary>
/// Result of GetSnapshotAsync for the tenant id passed in. Counts are ints, money amounts are
/// decimals, and GeneratedAt records when the snapshot was built.
/// </summary>
public class TenantInspectionSnapshotDto
{
    public Guid TenantId { get; set; }
    public string? TenantName { get; set; }
    public int StudentCount { get; set; }
    public int ClassCount { get; set; }
    public int LessonCountLast30Days { get; set; }
    public int OrderCountThisMonth { get; set; }
    public decimal PaidAmountThisMonth { get; set; }
    public decimal OutstandingAmount { get; set; }
    public DateTime GeneratedAt { get; set; }
    /// <summary>
    /// Notes starts as an empty list rather than null.
    /// </summary>
    public List<string> Notes { get; set; } = new();
}

public interface ITenantInspectionAppService : IApplicationService
{
    Task<TenantInspectionSnapshotDto> GetSnapshotAsync(Guid tenantId);
}
