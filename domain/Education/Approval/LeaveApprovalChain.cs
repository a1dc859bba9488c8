/*
 * The leave approval chain of a school: the steps a leave passes in order, each signed by holders
 * of its role (any manager where none is named). Stored as JSON in a tenant setting (the host's
 * global one applies where a school saved none); without any, one unnamed-role step.
 */
using System.Text.Json;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.SettingManagement;

namespace RenraTia.Education.Approval;

public class LeaveApprovalStepConfig
{
    public string Name { get; set; } = null!;
    public string? RoleName { get; set; }
    public bool IsEnabled { get; set; } = true;
}

public class LeaveApprovalChain
{
    /// <summary>Off: a leave has no steps and one approval decides it.</summary>
    public bool IsEnabled { get; set; }
    public List<LeaveApprovalStepConfig> Steps { get; set; } = [];

    public static LeaveApprovalChain CreateDefault() => new() { IsEnabled = true, Steps = [new() { Name = "教务审批" }] };
}

public class LeaveApprovalChainStore(ISettingManager settingManager, ICurrentTenant currentTenant) : ITransientDependency
{
    public const string SettingName = "RenraTia.Education.LeaveApprovalChain";

    public async Task<LeaveApprovalChain?> GetAsync()
    {
        var json = await settingManager.GetOrNullForCurrentTenantAsync(SettingName);
        return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<LeaveApprovalChain>(json);
    }

    public async Task<List<LeaveApprovalStepConfig>> GetEffectiveStepsAsync()
    {
        var chain = await GetAsync() ?? LeaveApprovalChain.CreateDefault();
        return chain.IsEnabled ? chain.Steps.Where(x => x.IsEnabled && !string.IsNullOrWhiteSpace(x.Name)).ToList() : [];
    }

    public Task SaveAsync(LeaveApprovalChain chain)
        => settingManager.SetForTenantOrGlobalAsync(currentTenant.Id, SettingName, JsonSerializer.Serialize(chain));
}
