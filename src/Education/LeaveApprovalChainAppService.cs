/*
 * Reads and saves the leave approval chain, converting between the stored chain and a DTO that
 * also carries the effective step names and the current tenant's role names. Reading needs the
 * class-level permission, while saving also needs the manage permission. After saving, the chain
 * is read back, so callers get the same shape that GetAsync returns.
 */
using RenraTia.Education.Approval;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Identity;

namespace RenraTia.Education;

[Authorize("RenraTia.StudentLeaves")]
public class LeaveApprovalChainAppService : RenraTiaAppService, ILeaveApprovalChainAppService
{
    private readonly LeaveApprovalChainStore _store;
    private readonly IIdentityRoleRepository _roleRepository;

    public LeaveApprovalChainAppService(
        LeaveApprovalChainStore store,
        IIdentityRoleRepository roleRepository)
    {
        _store = store;
        _roleRepository = roleRepository;
    }

    public async Task<LeaveApprovalChainDto> GetAsync()
    {
        var chain = await _store.GetAsync();
        var effective = await _store.GetEffectiveStepsAsync();
        // When no chain is stored, the result reports enabled and lists the default steps, while
        // EffectiveStepNames still comes separately from the store.
        return new LeaveApprovalChainDto
        {
            IsEnabled = chain?.IsEnabled ?? true,
            Steps = (chain?.Steps ?? LeaveApprovalChain.CreateDefault().Steps)
                .Select(x => new LeaveApprovalStepConfigDto { Name = x.Name, RoleName = x.RoleName, IsEnabled = x.IsEnabled })
                .ToList(),
            EffectiveStepNames = effective.Select(x => x.Name).ToList(),
            AvailableRoles = await GetRoleNamesAsync(),
        };
    }

    [Authorize("RenraTia.StudentLeaves.Manage")]
    public async Task<LeaveApprovalChainDto> SaveAsync(LeaveApprovalChainDto input)
    {
        await _store.SaveAsync(new LeaveApprovalChain
        {
            IsEnabled = input.IsEnabled,
            Steps = input.Steps.Select(x => new LeaveApprovalStepConfig
            {
                Name = x.Name,
                RoleName = x.RoleName,
                IsEnabled = x.IsEnabled,
            }).ToList(),
        });
        // A fresh read makes EffectiveStepNames and AvailableRoles reflect what was just saved.
        return await GetAsync();
    }

    private async Task<List<string>> GetRoleNamesAsync()
    {
        var roles = await _roleRepository.GetListAsync();
        // Keeps only roles whose TenantId equals the current tenant (both null for the host) and
        // drops blank names. Names differing only in case are merged, keeping the first seen, and
        // the rest are sorted ordinally, so "Admin" comes before "teacher".
        return roles
            .Where(x => x.TenantId == CurrentTenant.Id)
            .Select(x => x.Name)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();
    }
}
