/*
 * Builds nested catalogue trees for a tenant's granted textbooks. GetGrantedTextbookIdsAsync
 * collects the granted textbook ids from the grant records, and either tree builder takes such a
 * set of ids. BuildTreeAsync nests the chosen textbooks as textbook, volume, unit, while
 * BuildPublisherTreeAsync groups granted textbooks under their publishing houses. Both load rows
 * into memory and do the grouping and ordering there, using Id as the final tie-breaker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DependencyInjection;

namespace RenraTia.TextbookInfo;

public class GrantedTextbookProvider : IGrantedTextbookProvider, ITransientDependency
{
    private readonly IRepository<TenantTextbookGrant, Guid> _grantRepository;
    private readonly IRepository<PublishingHouse, int> _publishingHouseRepository;
    private readonly IRepository<Textbook, int> _textbookRepository;
    private readonly IRepository<Volume, int> _volumeRepository;
    private readonly IRepository<Unit, int> _unitRepository;

    public GrantedTextbookProvider(
        IRepository<TenantTextbookGrant, Guid> grantRepository,
        IRepository<PublishingHouse, int> publishingHouseRepository,
        IRepository<Textbook, int> textbookRepository,
        IRepository<Volume, int> volumeRepository,
        IRepository<Unit, int> unitRepository)
    {
        _grantRepository = grantRepository;
        _publishingHouseRepository = publishingHouseRepository;
        _textbookRepository = textbookRepository;
        _volumeRepository = volumeRepository;
        _unitRepository = unitRepository;
    }

    public virtual async Task<HashSet<int>> GetGrantedTextbookIdsAsync()
    {
        var grants = await _grantRepository.GetListAsync();
        // Several grants for the same textbook collapse into one id, so callers get each granted
        // textbook once.
        return grants.Select(x => x.TextbookId).ToHashSet();
    }

    public virtual async Task<List<TextbookNodeDto>> BuildTreeAsync(IReadOnlyCollection<int> textbookIds)
    {
        var ids = textbookIds.ToHashSet();
        // An empty selection returns an empty list before any repository is queried.
        if (ids.Count == 0)
        {
            return new List<TextbookNodeDto>();
        }

        // Order is Sort then Id, so two textbooks with Sort 2 and ids 9 and 4 come out as 4 then
        // 9.
        var textbooks = (await _textbookRepository.GetListAsync(x => ids.Contains(x.Id)))
            .OrderBy(t => t.Sort)
            .ThenBy(t => t.Id)
            .ToList();
        var volumes = await _volumeRepository.GetListAsync(x => ids.Contains(x.TextbookId));
        // Units are fetched by textbook but grouped below by VolumeId, so each unit lands under
        // its own volume.
        var units = await _unitRepository.GetListAsync(x => ids.Contains(x.TextbookId));

        var houses = await _publishingHouseRepository.GetListAsync();
        // All publishing houses are loaded to map ids to names, and a textbook whose house id is
        // absent gets an empty publisher string.
        var houseNames = houses.ToDictionary(h => h.Id, h => h.Name);

        // A lookup yields an empty sequence for a missing key, so a textbook with no volumes, or a
        // volume with no units, gets an empty list rather than an error.
        var volumeIndex = volumes.ToLookup(v => v.TextbookId);
        var unitIndex = units.ToLookup(u => u.VolumeId);

        // Volumes sort by grade, then term, then Sort, so grade 1 term 2 comes before grade 2 term
        // 1.
        return textbooks.Select(t => new TextbookNodeDto
        {
            Id = t.Id,
            Name = t.Name,
            ShortName = t.ShortName,
            Publisher = houseNames.GetValueOrDefault(t.PublishingHouseId, string.Empty),
            StageId = t.StageId,
            StandardYear = t.StandardYear,
            Volumes = volumeIndex[t.Id].OrderBy(v => v.GradeNo).ThenBy(v => v.TermNo).ThenBy(v => v.Sort).Select(v => new VolumeNodeDto
            {
                Id = v.Id,
                Name = v.Name,
                ShortName = v.ShortName,
                GradeNo = v.GradeNo,
                TermNo = v.TermNo,
                Units = unitIndex[v.Id].OrderBy(u => u.Sort).ThenBy(u => u.Id).Select(u => new UnitNodeDto
                {
                    Id = u.Id,
                    Name = u.Name,
                    ShortName = u.ShortName,
                    Sort = u.Sort
                }).ToList()
            }).ToList()
        }).ToList();
    }

    public virtual async Task<List<PublisherNodeDto>> BuildPublisherTreeAsync(IReadOnlyCollection<int> grantedIds)
    {
        // Only textbooks whose ids are in this set appear, and because of that filter every brief
        // is marked Granted.
        var granted = grantedIds.ToHashSet();
        var houses = await _publishingHouseRepository.GetListAsync();
        // Every textbook is loaded and then rescanned for each house, filtering by house id and by
        // the granted set.
        var textbooks = await _textbookRepository.GetListAsync();

        // Houses are ordered by Sort then Id, and the final Where drops any house left with no
        // granted textbooks.
        return houses
            .OrderBy(h => h.Sort)
            .ThenBy(h => h.Id)
            .Select(h => new PublisherNodeDto
            {
                Id = h.Id,
                Name = h.Name,
                Textbooks = textbooks
                    .Where(t => t.PublishingHouseId == h.Id && granted.Contains(t.Id))
                    .OrderBy(t => t.Sort)
                    .ThenBy(t => t.Id)
                    .Select(t => new TextbookBriefDto
                    {
                        Id = t.Id,
                        Name = t.Name,
                        ShortName = t.ShortName,
                        StageId = t.StageId,
                        StandardYear = t.StandardYear,
                        Granted = true
                    })
                    .ToList()
            })
            .Where(p => p.Textbooks.Count > 0)
            .ToList();
    }
}
