/*
 * Serves the position admin screens: a paged, filtered list, single lookup, create, update,
 * delete, and a department picker. The list query narrows positions by the caller's resolved data
 * scope before user filters and paging apply. Create and update first reject a code that another
 * position already uses. They then save immediately and return a DTO whose department name comes
 * from a fresh map of all organization units keyed by id. The class-level policy guards every
 * method, and create, edit and delete each also require their own policy.
 */
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace RenraTia.Platform;

[Authorize("RenraTia.Positions")]
public class PositionsAppService : RenraTiaAppService, IPositionsAppService
{
    private readonly IRepository<Position, Guid> _positionRepository;
    private readonly IRepository<OrganizationUnit, Guid> _organizationUnitRepository;
    private readonly IDataScopeResolver _dataScopeResolver;

    public PositionsAppService(
        IRepository<Position, Guid> positionRepository,
        IRepository<OrganizationUnit, Guid> organizationUnitRepository,
        IDataScopeResolver dataScopeResolver)
    {
        _positionRepository = positionRepository;
        _organizationUnitRepository = organizationUnitRepository;
        _dataScopeResolver = dataScopeResolver;
    }

    public virtual async Task<PagedResultDto<PositionDto>> GetListAsync(GetPositionsInput input)
    {
        var query = await _positionRepository.GetQueryableAsync();
        var scope = await _dataScopeResolver.ResolveAsync();
        // Scope is applied first so the count and the page below only ever see rows the caller may
        // access; department id and creator id are the two keys the scope is matched against.
        query = query.ApplyDataScope(
            scope,
            x => x.DepartmentId,
            x => x.CreatorId);

        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var filter = input.FilterText!;
            // A substring of either name or code is enough to match.
            query = query.Where(x => x.Name.Contains(filter) || x.Code.Contains(filter));
        }

        if (input.DepartmentId.HasValue)
        {
            query = query.Where(x => x.DepartmentId == input.DepartmentId.Value);
        }

        if (input.IsEnabled.HasValue)
        {
            query = query.Where(x => x.IsEnabled == input.IsEnabled.Value);
        }

        // The total is counted before Skip/Take so the pager gets the full filtered size, not the
        // page size.
        var totalCount = await AsyncExecuter.CountAsync(query);
        // Sort then Name gives a fixed order so pages don't overlap; e.g. SkipCount 20 and
        // MaxResultCount 10 returns rows 21 to 30 of that order.
        var items = await AsyncExecuter.ToListAsync(
            query.OrderBy(x => x.Sort)
                .ThenBy(x => x.Name)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount));

        // All organization units are loaded once per call and looked up in memory by ToDto, rather
        // than queried per row.
        var departments = await GetDepartmentMapAsync();
        var dtos = items.Select(x => ToDto(x, departments)).ToList();

        return new PagedResultDto<PositionDto>(totalCount, dtos);
    }

    public virtual async Task<PositionDto> GetAsync(Guid id)
    {
        // Reads by id directly, without the data scope that the list query applies.
        var position = await _positionRepository.GetAsync(id);
        var departments = await GetDepartmentMapAsync();
        return ToDto(position, departments);
    }

    [Authorize("RenraTia.Positions.Create")]
    public virtual async Task<PositionDto> CreateAsync(CreateUpdatePositionDto input)
    {
        // The check runs before the entity is built, so a duplicate code throws before anything is
        // inserted.
        await EnsureCodeNotExistsAsync(input.Code);

        var position = new Position(
            GuidGenerator.Create(),
            input.Code,
            input.Name,
            input.DepartmentId,
            input.Sort,
            input.Remark,
            input.IsEnabled);

        // autoSave writes the row before the method returns.
        await _positionRepository.InsertAsync(position, autoSave: true);

        var departments = await GetDepartmentMapAsync();
        return ToDto(position, departments);
    }

    [Authorize("RenraTia.Positions.Edit")]
    public virtual async Task<PositionDto> UpdateAsync(Guid id, CreateUpdatePositionDto input)
    {
        // Passing id excludes this position from the check, so it may keep its own unchanged code;
        // e.g. position A with code P01 may save P01 again, but position B may not take it.
        await EnsureCodeNotExistsAsync(input.Code, id);

        var position = await _positionRepository.GetAsync(id);
        position.Update(
            input.Code,
            input.Name,
            input.DepartmentId,
            input.Sort,
            input.Remark,
            input.IsEnabled);

        await _positionRepository.UpdateAsync(position, autoSave: true);

        var departments = await GetDepartmentMapAsync();
        return ToDto(position, departments);
    }

    [Authorize("RenraTia.Positions.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        await _positionRepository.DeleteAsync(id);
    }

    public virtual async Task<ListResultDto<DepartmentLookupDto>> GetDepartmentsAsync()
    {
        // All organization units, ordered by Code for the picker; DisplayName is taken as
        // non-null.
        var ous = await _organizationUnitRepository.GetListAsync();
        var items = ous
            .OrderBy(x => x.Code)
            .Select(x => new DepartmentLookupDto
            {
                Id = x.Id,
                DisplayName = x.DisplayName!
            })
            .ToList();

        return new ListResultDto<DepartmentLookupDto>(items);
    }

    private async Task EnsureCodeNotExistsAsync(string code, Guid? excludeId = null)
    {
        // With excludeId null the second clause is always true, so any row with the same code
        // counts as a clash.
        var exists = await _positionRepository.AnyAsync(x => x.Code == code && (excludeId == null || x.Id != excludeId));
        if (exists)
        {
            // Raised as a business error with the clashing code attached under the key Code.
            throw new BusinessException("RenraTia:PositionCodeDuplicated")
                .WithData("Code", code);
        }
    }

    private async Task<Dictionary<Guid, string?>> GetDepartmentMapAsync()
    {
        var ous = await _organizationUnitRepository.GetListAsync();
        // Maps unit id to display name; ToDto reads it to name a position's department.
        return ous.ToDictionary(x => x.Id, x => (string?)x.DisplayName!);
    }

    private static PositionDto ToDto(Position position, Dictionary<Guid, string?> departments)
    {
        return new PositionDto
        {
            Id = position.Id,
            DepartmentId = position.DepartmentId,
            DepartmentName = position.DepartmentId != null
                ? departments.TryGetValue(position.DepartmentId.Value, out var name) ? name : null
                : null,
            Code = position.Code,
            Name = position.Name,
            Sort = position.Sort,
            IsEnabled = position.IsEnabled,
            Remark = position.Remark,
            CreationTime = position.CreationTime
        };
    }
}
