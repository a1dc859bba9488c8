/*
 * Lets administrators view and replace, per tenant, the set of textbooks that tenant is granted.
 * Grant rows are read and written only inside CurrentTenant.Change(tenantId), so the grant
 * repository sees just the target tenant's records, while publishers and textbooks are read
 * without switching. GetTextbookTreeAsync and GetGrantedTextbookIdsAsync both read through
 * GetGrantSetAsync. SetGrantsAsync first checks that every requested id exists and then reconciles
 * the stored grants so they match the request exactly.
 */
using RenraTia.Permissions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.TenantManagement;

namespace RenraTia.TextbookInfo;

/// <summary>
/// 租户—教材授权服务实现。
/// 授权记录（TenantTextbookGrant）按目标租户隔离——通过
/// <c>CurrentTenant.Change(tenantId)</c> 切到目标租户后读写。
/// </summary>
[Authorize(RenraTiaPermissions.TenantTextbookGrants.Default)]
public class TenantTextbookGrantAppService : RenraTiaAppService, ITenantTextbookGrantAppService
{
    private readonly ITenantRepository _tenantRepository;
    private readonly IRepository<TenantTextbookGrant, Guid> _grantRepository;
    private readonly IRepository<PublishingHouse, int> _publishingHouseRepository;
    private readonly IRepository<Textbook, int> _textbookRepository;
    private readonly IGuidGenerator _guidGenerator;
    private readonly IMemoryCache _cache;

    public TenantTextbookGrantAppService(
        ITenantRepository tenantRepository,
        IRepository<TenantTextbookGrant, Guid> grantRepository,
        IRepository<PublishingHouse, int> publishingHouseRepository,
        IRepository<Textbook, int> textbookRepository,
        IGuidGenerator guidGenerator,
        IMemoryCache cache)
    {
        _tenantRepository = tenantRepository;
        _grantRepository = grantRepository;
        _publishingHouseRepository = publishingHouseRepository;
        _textbookRepository = textbookRepository;
        _guidGenerator = guidGenerator;
        _cache = cache;
    }

    /// <summary>
    /// Returns every tenant as an id and name pair, sorted by name.
    /// </summary>
    public virtual async Task<List<TenantBriefDto>> GetTenantsAsync()
    {
        var tenants = await _tenantRepository.GetListAsync();

        return tenants
            .OrderBy(t => t.Name)
            .Select(t => new TenantBriefDto { Id = t.Id, Name = t.Name })
            .ToList();
    }

    public virtual async Task<List<PublisherNodeDto>> GetTextbookTreeAsync(Guid tenantId)
    {
        // A hash set makes each textbook's Granted flag a constant-time lookup.
        var granted = (await GetGrantSetAsync(tenantId)).ToHashSet();

        // All publishing houses and all textbooks are loaded, then grouped in memory by
        // PublishingHouseId.
        var houses = await _publishingHouseRepository.GetListAsync();
        var textbooks = await _textbookRepository.GetListAsync();

        // Publishers, and the textbooks within each, are ordered by Sort and then Id, so equal
        // Sort values still give a stable order. Publishers that end up with no textbooks are
        // dropped.
        return houses
            .OrderBy(h => h.Sort)
            .ThenBy(h => h.Id)
            .Select(h => new PublisherNodeDto
            {
                Id = h.Id,
                Name = h.Name,
                Textbooks = textbooks
                    .Where(t => t.PublishingHouseId == h.Id)
                    .OrderBy(t => t.Sort)
                    .ThenBy(t => t.Id)
                    .Select(t => new TextbookBriefDto
                    {
                        Id = t.Id,
                        Name = t.Name,
                        ShortName = t.ShortName,
                        StageId = t.StageId,
                        StandardYear = t.StandardYear,
                        Granted = granted.Contains(t.Id)
                    })
                    .ToList()
            })
            .Where(h => h.Textbooks.Count > 0)
            .ToList();
    }

    public virtual async Task<List<int>> GetGrantedTextbookIdsAsync(Guid tenantId)
    {
        // Ids come back in ascending order, so stored grants 7, 3 and 5 are returned as [3, 5, 7].
        return (await GetGrantSetAsync(tenantId))
            .OrderBy(x => x)
            .ToList();
    }

    [Authorize(RenraTiaPermissions.TenantTextbookGrants.Manage)]
    public virtual async Task SetGrantsAsync(Guid tenantId, List<int> textbookIds)
    {
        // A null list is treated as empty, so passing null revokes every grant the tenant has.
        var wanted = (textbookIds ?? new List<int>()).Distinct().ToHashSet();

        // Validation runs before the tenant switch. Given wanted {1, 2, 99} where only textbooks 1
        // and 2 exist, unknown becomes [99], and the call fails with RenraTia:010001 before any
        // grant is changed.
        var existing = (await _textbookRepository.GetListAsync(x => wanted.Contains(x.Id))).Select(x => x.Id).ToHashSet();
        var unknown = wanted.Except(existing).ToList();
        if (unknown.Count > 0)
        {
            throw new BusinessException("RenraTia:010001")
                .WithData("errors", "未知教材 Id：" + string.Join(",", unknown));
        }

        using (CurrentTenant.Change(tenantId))
        {
            // Wanted ids with no grant are inserted and grants that are not wanted are deleted, so
            // the stored set ends equal to the request. For example, current {1, 2} and wanted {2,
            // 3} inserts 3, deletes 1 and leaves 2 untouched.
            var current = await _grantRepository.GetListAsync();
            var currentIds = current.Select(x => x.TextbookId).ToHashSet();

            foreach (var id in wanted.Except(currentIds))
            {
                // Each insert and each delete is saved immediately rather than batched at the end.
                await _grantRepository.InsertAsync(new TenantTextbookGrant(_guidGenerator.Create(), id), autoSave: true);
            }
            foreach (var grant in current.Where(x => !wanted.Contains(x.TextbookId)).ToList())
            {
                await _grantRepository.DeleteAsync(grant, autoSave: true);
            }
        }
    }

    private async Task<ICollection<int>> GetGrantSetAsync(Guid tenantId)
    {
        // The tenant switch is undone when the using block ends, which happens only after the
        // grant list has been loaded into memory.
        using (CurrentTenant.Change(tenantId))
        {
            var grants = await _grantRepository.GetListAsync();

            return grants.Select(x => x.TextbookId).ToList();
        }
    }
}
