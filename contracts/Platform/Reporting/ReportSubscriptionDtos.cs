/*
 * DTOs and the app service interface of scheduled report subscriptions.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Platform.Reporting;

/// <summary>
/// The interface comes before the DTOs it uses, which C# allows because declaration order in a
/// namespace does not matter. RunNowAsync answers with ReportSubscriptionRunResultDto, whose
/// Success and Message describe the run.
/// </summary>
public interface IReportSubscriptionAppService : IApplicationService
{
    Task<PagedResultDto<ReportSubscriptionDto>> GetListAsync(GetReportSubscriptionsInput input);
    Task<ReportSubscriptionDto> GetAsync(Guid id);
    Task<ReportSubscriptionDto> CreateAsync(CreateUpdateReportSubscriptionInput input);
    Task<ReportSubscriptionDto> UpdateAsync(Guid id, CreateUpdateReportSubscriptionInput input);
    Task DeleteAsync(Guid id);
    Task<ReportSubscriptionRunResultDto> RunNowAsync(Guid id);
}

public class GetReportSubscriptionsInput : PagedResultRequestDto
{
    public string? FilterText { get; set; }
    public bool? IsEnabled { get; set; }
}

/// <summary>
/// This DTO carries no data annotations. IsEnabled is a plain bool, so an omitted value binds as
/// false, unlike the input DTOs elsewhere that start IsEnabled or IsActive at true.
/// </summary>
public class CreateUpdateReportSubscriptionInput
{
    public string Name { get; set; } = null!;
    public string ProviderKey { get; set; } = null!;
    public string CronExpression { get; set; } = null!;
    public string? FilterText { get; set; }
    public string? Recipients { get; set; }
    public bool IsEnabled { get; set; }
}

/// <summary>
/// OwnerUserId has no field in the input DTO, so it can't be set through create or update.
/// Recipients and FilterText are free strings.
/// </summary>
public class ReportSubscriptionDto : EntityDto<Guid>
{
    public string Name { get; set; } = null!;
    public string ProviderKey { get; set; } = null!;
    public string? ProviderDisplayName { get; set; }
    public string CronExpression { get; set; } = null!;
    public string? FilterText { get; set; }
    public string? Recipients { get; set; }
    public Guid OwnerUserId { get; set; }
    public string? OwnerUserName { get; set; }
    public bool IsEnabled { get; set; }
    public DateTime? LastRunTime { get; set; }
    public DateTime? NextRunTime { get; set; }
    public int RunCount { get; set; }
    public string? LastResult { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Message starts as an empty string rather than null, so it stays non-null when nothing sets it.
/// ExportJobId is nullable.
/// </summary>
public class ReportSubscriptionRunResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public Guid? ExportJobId { get; set; }
    public int NotifiedRecipients { get; set; }
}
