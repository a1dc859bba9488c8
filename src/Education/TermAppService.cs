/*
 * Manages school terms for staff. It lists them with paging and filters, fetches one term with the
 * number of classes that use it, and creates or edits terms with trimmed names that must be
 * unique. It also moves terms between statuses through the entity's Activate and Archive methods.
 * Every write is saved at once with autoSave and returns a DTO rebuilt from the entity, whose
 * ClassCount comes from counting CourseClass rows with the same TermId. The list and lookup views
 * put zero in that field instead of counting for each row. Delete and Activate check their rules
 * against the database before they change the term.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using RenraTia.Platform.Sorting;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Education;

/// <summary>
/// AppService for Term management.
/// </summary>
public class TermAppService : RenraTiaAppService, ITermAppService
{
    private readonly IRepository<Term, Guid> _termRepository;
    private readonly IRepository<CourseClass, Guid> _classRepository;

    public TermAppService(
        IRepository<Term, Guid> termRepository,
        IRepository<CourseClass, Guid> classRepository)
    {
        _termRepository = termRepository;
        _classRepository = classRepository;
    }

    [Authorize("RenraTia.Terms")]
    public virtual async Task<PagedResultDto<TermDto>> GetListAsync(GetTermsInput input)
    {
        var query = await _termRepository.GetQueryableAsync();
        // The filter matches a substring of the name or of the description. Rows with a null
        // description are excluded from the description test so that Contains is never applied to
        // null.
        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            // The null-forgiving operator is backed by the IsNullOrWhiteSpace check just above.
            var filter = input.FilterText!;
            query = query.Where(x => x.Name.Contains(filter) || (x.Description != null && x.Description.Contains(filter)));
        }
        if (input.Status.HasValue)
        {
            query = query.Where(x => x.Status == input.Status.Value);
        }

        // The count runs before sorting and paging, so TotalCount covers every matching term and
        // not only the current page.
        var totalCount = await AsyncExecuter.CountAsync(query);
        // The sort string is applied through System.Linq.Dynamic.Core's string OrderBy. When
        // ListSorting.Resolve returns null, the list falls back to the newest StartDate first.
        var sorting = ListSorting.Resolve(typeof(Term), input.Sorting) ?? "StartDate DESC";
        var list = await AsyncExecuter.ToListAsync(query.OrderBy(sorting).Skip(input.SkipCount).Take(input.MaxResultCount));
        // List rows always carry a ClassCount of 0. Only the single-term endpoints count the real
        // classes.
        return new PagedResultDto<TermDto>(totalCount, list.Select(x => ToDto(x, 0)).ToList());
    }

    [Authorize("RenraTia.Terms")]
    public virtual async Task<TermDto> GetAsync(Guid id)
    {
        var term = await _termRepository.GetAsync(id);
        var classCount = await CountClassesAsync(id);
        return ToDto(term, classCount);
    }

    [Authorize("RenraTia.Terms.Create")]
    public virtual async Task<TermDto> CreateAsync(SaveTermInput input)
    {
        // Uniqueness is checked against the trimmed name, which is the form that gets stored, so
        // "Spring " and "Spring" collide.
        await EnsureNameAvailableAsync(input.Name);

        var term = new Term(
            GuidGenerator.Create(),
            CurrentTenant.Id,
            input.Name.Trim(),
            input.StartDate,
            input.EndDate,
            input.Description);
        // autoSave flushes the insert so the term exists before the DTO is returned.
        await _termRepository.InsertAsync(term, autoSave: true);
        return ToDto(term, 0);
    }

    [Authorize("RenraTia.Terms.Edit")]
    public virtual async Task<TermDto> UpdateAsync(Guid id, SaveTermInput input)
    {
        var term = await _termRepository.GetAsync(id);
        // The term's own id is excluded, so saving a term under its current name is not reported
        // as a duplicate.
        await EnsureNameAvailableAsync(input.Name, id);

        term.Update(input.Name.Trim(), input.StartDate, input.EndDate, input.Description);
        await _termRepository.UpdateAsync(term, autoSave: true);
        return ToDto(term, await CountClassesAsync(id));
    }

    [Authorize("RenraTia.Terms.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        var term = await _termRepository.GetAsync(id);
        // Only upcoming terms can be deleted; terms referenced by classes cannot be deleted.
        if (term.Status != TermStatus.Upcoming)
        {
            throw new BusinessException("RenraTia:TermDeleteOnlyUpcoming")
                .WithData("name", term.Name)
                .WithData("status", term.Status.ToString());
        }
        // This check runs only after the status test passes, so a non-upcoming term is reported as
        // such even when classes also use it.
        if (await CountClassesAsync(id) > 0)
        {
            throw new BusinessException("RenraTia:TermReferencedByClass").WithData("name", term.Name);
        }
        await _termRepository.DeleteAsync(term);
    }

    [Authorize("RenraTia.Terms.Edit")]
    public virtual async Task<TermDto> ActivateAsync(Guid id)
    {
        var term = await _termRepository.GetAsync(id);
        // The term's period must not overlap (inclusive) the period of any other active term.
        var hasOverlap = await _termRepository.AnyAsync(t =>
            t.Id != id &&
            t.Status == TermStatus.Active &&
            t.StartDate <= term.EndDate && term.StartDate <= t.EndDate);
        // Both bounds are inclusive, so a term from 1 Jan to 31 Mar overlaps an active term from
        // 31 Mar to 30 Jun. The t.Id != id clause stops an already active term from conflicting
        // with itself.
        if (hasOverlap)
        {
            throw new BusinessException("RenraTia:TermActiveOverlap").WithData("name", term.Name);
        }
        // The status changes only after the overlap query finds no conflict.
        term.Activate();
        await _termRepository.UpdateAsync(term, autoSave: true);
        return ToDto(term, await CountClassesAsync(id));
    }

    [Authorize("RenraTia.Terms.Edit")]
    public virtual async Task<TermDto> ArchiveAsync(Guid id)
    {
        var term = await _termRepository.GetAsync(id);
        // Archiving runs no overlap or class check, whatever the term's current status.
        term.Archive();
        await _termRepository.UpdateAsync(term, autoSave: true);
        return ToDto(term, await CountClassesAsync(id));
    }

    [Authorize("RenraTia.Terms")]
    public virtual async Task<List<TermDto>> GetLookupAsync()
    {
        var query = await _termRepository.GetQueryableAsync();
        // Returns every term, of any status and without paging, newest start date first.
        var items = await AsyncExecuter.ToListAsync(query.OrderByDescending(x => x.StartDate));
        return items.Select(x => ToDto(x, 0)).ToList();
    }

    // ---- helpers ----

    private async Task EnsureNameAvailableAsync(string name, Guid? excludeId = null)
    {
        var normalized = name.Trim();
        // With no excludeId, every term counts. With one, that term is skipped.
        var exists = await _termRepository.AnyAsync(t => t.Name == normalized && (excludeId == null || t.Id != excludeId));
        if (exists)
        {
            throw new BusinessException("RenraTia:TermNameDuplicated").WithData("name", normalized);
        }
    }

    /// <summary>
    /// Counts CourseClass rows whose TermId equals the term's id at the moment of the call.
    /// </summary>
    private async Task<int> CountClassesAsync(Guid termId) =>
        await _classRepository.CountAsync(c => c.TermId == termId);

    /// <summary>
    /// Maps a term to its DTO. The caller supplies classCount, because the entity holds no class
    /// count.
    /// </summary>
    private static TermDto ToDto(Term x, int classCount) => new()
    {
        Id = x.Id,
        TenantId = x.TenantId,
        Name = x.Name,
        StartDate = x.StartDate,
        EndDate = x.EndDate,
        Status = x.Status,
        Description = x.Description,
        ClassCount = classCount,
        CreationTime = x.CreationTime
    };
}
