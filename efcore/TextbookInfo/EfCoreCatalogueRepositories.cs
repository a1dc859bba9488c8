/*
 * EF Core repositories of the catalogue: filtering (FilterText across the text columns, ranges,
 * text matches, ids), dynamic sorting and paging, navigation joins (left joins, so a row whose
 * parent is gone still lists), and the publisher drill-down through the textbook.
 */
using System.Linq.Dynamic.Core;
using Microsoft.EntityFrameworkCore;
using RenraTia.TextbookInfo;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace RenraTia.EntityFrameworkCore.TextbookInfo;

/// <summary>
/// Publishing houses are read straight from their table with no joins. List, count and bulk delete
/// all run the same ApplyFilter, so for one set of arguments they cover the same rows.
/// </summary>
public class EfCorePublishingHouseRepository : EfCoreRepository<RenraTiaDbContext, PublishingHouse, int>, IPublishingHouseRepository, ITransientDependency
{
    public EfCorePublishingHouseRepository(IDbContextProvider<RenraTiaDbContext> dbContextProvider) : base(dbContextProvider) { }

    /// <summary>
    /// Filters, then sorts, then pages. With no sorting given, rows come out by Sort and then Id,
    /// so houses with an equal Sort keep a fixed order from one page to the next. The defaults,
    /// maxResultCount int.MaxValue and skipCount 0, return every match.
    /// </summary>
    public virtual async Task<List<PublishingHouse>> GetListAsync(string? filterText = null, string? name = null, string? description = null,
        int? sortMin = null, int? sortMax = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryableAsync(), filterText, name, description, sortMin, sortMax);
        // System.Linq.Dynamic.Core parses the sorting string, so a caller names entity properties
        // directly, for example "Name desc" or "Sort, Name".
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? "Sort, Id" : sorting);
        // PageBy skips skipCount rows and takes maxResultCount. With skipCount 20 and
        // maxResultCount 10, the query returns the 21st to 30th matches of the sorted list.
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Counts with the same filter but without sorting or paging, so the result is the total a
    /// pager needs, not the size of one page.
    /// </summary>
    public virtual async Task<long> GetCountAsync(string? filterText = null, string? name = null, string? description = null, int? sortMin = null,
        int? sortMax = null, CancellationToken cancellationToken = default)
        => await ApplyFilter(await GetQueryableAsync(), filterText, name, description, sortMin, sortMax).LongCountAsync(cancellationToken);

    /// <summary>
    /// Loads every matching house and hands the loaded list to the base repository's
    /// DeleteManyAsync. With no arguments every house matches, and all of them are deleted.
    /// </summary>
    public virtual async Task DeleteAllAsync(string? filterText = null, string? name = null, string? description = null, int? sortMin = null,
        int? sortMax = null, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryableAsync(), filterText, name, description, sortMin, sortMax);
        await DeleteManyAsync(await query.ToListAsync(cancellationToken), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Each WhereIf adds its predicate only when its condition is true, and the added predicates
    /// combine with AND. A null, empty or whitespace-only text argument adds nothing. filterText
    /// looks for a substring in Name or in Description, while name and description each check only
    /// their own column. The bounds are inclusive: sortMin 3 with sortMax 5 keeps Sort 3, 4 and 5,
    /// and a sortMin above sortMax lets no row pass.
    /// </summary>
    protected virtual IQueryable<PublishingHouse> ApplyFilter(IQueryable<PublishingHouse> query, string? filterText, string? name,
        string? description, int? sortMin, int? sortMax)
    {
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.Name!.Contains(filterText!) || e.Description!.Contains(filterText!))
            .WhereIf(!string.IsNullOrWhiteSpace(name), e => e.Name!.Contains(name!))
            .WhereIf(!string.IsNullOrWhiteSpace(description), e => e.Description!.Contains(description!))
            .WhereIf(sortMin.HasValue, e => e.Sort >= sortMin)
            .WhereIf(sortMax.HasValue, e => e.Sort <= sortMax);
    }
}

/// <summary>
/// Subjects follow the same filter, sort and page pattern as publishing houses, with text filters
/// only.
/// </summary>
public class EfCoreSubjectRepository : EfCoreRepository<RenraTiaDbContext, Subject, int>, ISubjectRepository, ITransientDependency
{
    public EfCoreSubjectRepository(IDbContextProvider<RenraTiaDbContext> dbContextProvider) : base(dbContextProvider) { }

    public virtual async Task<List<Subject>> GetListAsync(string? filterText = null, string? title = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryableAsync(), filterText, title);
        // Without sorting, subjects are ordered by Id alone. nameof keeps this default in step
        // with the property name.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(Subject.Id) : sorting);
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    public virtual async Task<long> GetCountAsync(string? filterText = null, string? title = null, CancellationToken cancellationToken = default)
        => await ApplyFilter(await GetQueryableAsync(), filterText, title).LongCountAsync(cancellationToken);

    public virtual async Task DeleteAllAsync(string? filterText = null, string? title = null, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryableAsync(), filterText, title);
        await DeleteManyAsync(await query.ToListAsync(cancellationToken), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// filterText searches Title and Description, and title searches Title only. When both are
    /// given, a row must satisfy both: filterText "math" with title "Alg" keeps only rows whose
    /// Title contains "Alg" and whose Title or Description contains "math".
    /// </summary>
    protected virtual IQueryable<Subject> ApplyFilter(IQueryable<Subject> query, string? filterText, string? title)
    {
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.Title!.Contains(filterText!) || e.Description!.Contains(filterText!))
            .WhereIf(!string.IsNullOrWhiteSpace(title), e => e.Title!.Contains(title!));
    }
}

/// <summary>
/// Textbooks are read through a projection that pairs each textbook with its subject and its
/// publishing house. Every public query starts from GetQueryForNavigationPropertiesAsync and
/// filters on the textbook's own columns.
/// </summary>
public class EfCoreTextbookRepository : EfCoreRepository<RenraTiaDbContext, Textbook, int>, ITextbookRepository, ITransientDependency
{
    public EfCoreTextbookRepository(IDbContextProvider<RenraTiaDbContext> dbContextProvider) : base(dbContextProvider) { }

    /// <summary>
    /// Looks the id up in the joined query, so the subject and the house come back with the
    /// textbook in one call. An id with no textbook row throws EntityNotFoundException instead of
    /// returning null. A textbook whose subject or house row is gone is still found, with that
    /// navigation left null.
    /// </summary>
    public virtual async Task<TextbookWithNavigationProperties> GetWithNavigationPropertiesAsync(int id, CancellationToken cancellationToken = default)
        => await (await GetQueryForNavigationPropertiesAsync()).FirstOrDefaultAsync(e => e.Textbook.Id == id, cancellationToken)
           ?? throw new EntityNotFoundException(typeof(Textbook), id);

    public virtual async Task<List<TextbookWithNavigationProperties>> GetListWithNavigationPropertiesAsync(string? filterText = null,
        string? name = null, string? shortName = null, string? description = null, bool? published = null, int? stageIdMin = null,
        int? stageIdMax = null, int? standardYearMin = null, int? standardYearMax = null, int? subjectId = null, int? publishingHouseId = null,
        string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryForNavigationPropertiesAsync(), filterText, name, shortName, description, published, stageIdMin,
            stageIdMax, standardYearMin, standardYearMax, subjectId, publishingHouseId);
        // Caller sorting gets the prefix "Textbook." because the query rows are the projection,
        // not the entity. A sorting of "Name desc" becomes "Textbook.Name desc". The default
        // orders by the textbook's Sort and then its Id.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? "Textbook.Sort, Textbook.Id" : "Textbook." + sorting);
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Counts over the joined projection with the same filter as the list. The joins are left
    /// joins, so they never drop a textbook from the total.
    /// </summary>
    public virtual async Task<long> GetCountAsync(string? filterText = null, string? name = null, string? shortName = null,
        string? description = null, bool? published = null, int? stageIdMin = null, int? stageIdMax = null, int? standardYearMin = null,
        int? standardYearMax = null, int? subjectId = null, int? publishingHouseId = null, CancellationToken cancellationToken = default)
        => await ApplyFilter(await GetQueryForNavigationPropertiesAsync(), filterText, name, shortName, description, published, stageIdMin,
            stageIdMax, standardYearMin, standardYearMax, subjectId, publishingHouseId).LongCountAsync(cancellationToken);

    /// <summary>
    /// Only the Textbook part of each matching row is deleted. The joined subject and publishing
    /// house rows stay in place.
    /// </summary>
    public virtual async Task DeleteAllAsync(string? filterText = null, string? name = null, string? shortName = null,
        string? description = null, bool? published = null, int? stageIdMin = null, int? stageIdMax = null, int? standardYearMin = null,
        int? standardYearMax = null, int? subjectId = null, int? publishingHouseId = null, CancellationToken cancellationToken = default)
    {
        var rows = await ApplyFilter(await GetQueryForNavigationPropertiesAsync(), filterText, name, shortName, description, published,
            stageIdMin, stageIdMax, standardYearMin, standardYearMax, subjectId, publishingHouseId).ToListAsync(cancellationToken);
        await DeleteManyAsync(rows.Select(r => r.Textbook), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Builds the query without running it, using two left joins. Each join … into followed by
    /// DefaultIfEmpty keeps a textbook whose SubjectId or PublishingHouseId matches no row, with
    /// Subject or PublishingHouse set to null, so each textbook yields exactly one row. Filtering,
    /// sorting and paging are composed onto this query before anything reaches the database.
    /// </summary>
    protected virtual async Task<IQueryable<TextbookWithNavigationProperties>> GetQueryForNavigationPropertiesAsync()
    {
        var dbContext = await GetDbContextAsync();
        return from textbook in dbContext.Set<Textbook>()
               join subject in dbContext.Set<Subject>() on textbook.SubjectId equals subject.Id into subjects
               from subject in subjects.DefaultIfEmpty()
               join house in dbContext.Set<PublishingHouse>() on textbook.PublishingHouseId equals house.Id into houses
               from house in houses.DefaultIfEmpty()
               select new TextbookWithNavigationProperties { Textbook = textbook, Subject = subject, PublishingHouse = house };
    }

    /// <summary>
    /// Every filter tests the textbook's columns, not the joined rows, so subjectId 4 keeps
    /// textbooks whose SubjectId is 4 even when subject 4 no longer exists. filterText matches a
    /// substring of Name, ShortName or Description. The stage and standard-year bounds are
    /// inclusive. A null published adds no filter, while true or false keeps only textbooks in that
    /// state.
    /// </summary>
    protected virtual IQueryable<TextbookWithNavigationProperties> ApplyFilter(IQueryable<TextbookWithNavigationProperties> query,
        string? filterText, string? name, string? shortName, string? description, bool? published, int? stageIdMin, int? stageIdMax,
        int? standardYearMin, int? standardYearMax, int? subjectId, int? publishingHouseId)
    {
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.Textbook.Name!.Contains(filterText!) ||
                                                                  e.Textbook.ShortName!.Contains(filterText!) ||
                                                                  e.Textbook.Description!.Contains(filterText!))
            .WhereIf(!string.IsNullOrWhiteSpace(name), e => e.Textbook.Name!.Contains(name!))
            .WhereIf(!string.IsNullOrWhiteSpace(shortName), e => e.Textbook.ShortName!.Contains(shortName!))
            .WhereIf(!string.IsNullOrWhiteSpace(description), e => e.Textbook.Description!.Contains(description!))
            .WhereIf(published.HasValue, e => e.Textbook.Published == published)
            .WhereIf(stageIdMin.HasValue, e => e.Textbook.StageId >= stageIdMin)
            .WhereIf(stageIdMax.HasValue, e => e.Textbook.StageId <= stageIdMax)
            .WhereIf(standardYearMin.HasValue, e => e.Textbook.StandardYear >= standardYearMin)
            .WhereIf(standardYearMax.HasValue, e => e.Textbook.StandardYear <= standardYearMax)
            .WhereIf(subjectId.HasValue, e => e.Textbook.SubjectId == subjectId)
            .WhereIf(publishingHouseId.HasValue, e => e.Textbook.PublishingHouseId == publishingHouseId);
    }
}

/// <summary>
/// Volumes join their textbook and subject the same way as textbooks do. They add a drill-down
/// query that can also narrow by the publishing house of the volume's textbook.
/// </summary>
public class EfCoreVolumeRepository : EfCoreRepository<RenraTiaDbContext, Volume, int>, IVolumeRepository, ITransientDependency
{
    /// <summary>
    /// This default order is shared by both list methods. It uses property paths on the projection,
    /// so it carries the same "Volume." prefix that caller sorting receives.
    /// </summary>
    private const string DefaultSorting = "Volume.Sort, Volume.Id";

    public EfCoreVolumeRepository(IDbContextProvider<RenraTiaDbContext> dbContextProvider) : base(dbContextProvider) { }

    /// <summary>
    /// As with textbooks, an unknown id throws EntityNotFoundException, and a missing textbook or
    /// subject row leaves that navigation null.
    /// </summary>
    public virtual async Task<VolumeWithNavigationProperties> GetWithNavigationPropertiesAsync(int id, CancellationToken cancellationToken = default)
        => await (await GetQueryForNavigationPropertiesAsync()).FirstOrDefaultAsync(e => e.Volume.Id == id, cancellationToken)
           ?? throw new EntityNotFoundException(typeof(Volume), id);

    public virtual async Task<List<VolumeWithNavigationProperties>> GetListWithNavigationPropertiesAsync(string? filterText = null,
        string? name = null, string? shortName = null, string? description = null, bool? published = null, int? gradeNoMin = null,
        int? gradeNoMax = null, int? termNoMin = null, int? termNoMax = null, int? textbookId = null, int? subjectId = null,
        string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryForNavigationPropertiesAsync(), filterText, name, shortName, description, published, gradeNoMin,
            gradeNoMax, termNoMin, termNoMax, textbookId, subjectId);
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? DefaultSorting : "Volume." + sorting);
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    public virtual async Task<long> GetCountAsync(string? filterText = null, string? name = null, string? shortName = null,
        string? description = null, bool? published = null, int? gradeNoMin = null, int? gradeNoMax = null, int? termNoMin = null,
        int? termNoMax = null, int? textbookId = null, int? subjectId = null, CancellationToken cancellationToken = default)
        => await ApplyFilter(await GetQueryForNavigationPropertiesAsync(), filterText, name, shortName, description, published, gradeNoMin,
            gradeNoMax, termNoMin, termNoMax, textbookId, subjectId).LongCountAsync(cancellationToken);

    public virtual async Task DeleteAllAsync(string? filterText = null, string? name = null, string? shortName = null,
        string? description = null, bool? published = null, int? gradeNoMin = null, int? gradeNoMax = null, int? termNoMin = null,
        int? termNoMax = null, int? textbookId = null, int? subjectId = null, CancellationToken cancellationToken = default)
    {
        var rows = await ApplyFilter(await GetQueryForNavigationPropertiesAsync(), filterText, name, shortName, description, published,
            gradeNoMin, gradeNoMax, termNoMin, termNoMax, textbookId, subjectId).ToListAsync(cancellationToken);
        // Deletes only the Volume part of each matching row. The joined textbooks and subjects are
        // untouched.
        await DeleteManyAsync(rows.Select(r => r.Volume), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Drill-down list: it filters only by filterText, name and the subject, textbook and
    /// publishing house ids. The publisher test runs through the joined textbook.
    /// </summary>
    public virtual async Task<List<VolumeWithNavigationProperties>> GetPagedListWithNavigationPropertiesAsync(string? filterText,
        string? name, int? subjectId, int? textbookId, int? publishingHouseId, string? sorting = null, int maxResultCount = int.MaxValue,
        int skipCount = 0, CancellationToken cancellationToken = default)
    {
        var query = ApplyPublisherFilter(await GetQueryForNavigationPropertiesAsync(), filterText, name, subjectId, textbookId, publishingHouseId);
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? DefaultSorting : "Volume." + sorting);
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Count partner of GetPagedListWithNavigationPropertiesAsync. It applies the same
    /// ApplyPublisherFilter, so the total agrees with the pages.
    /// </summary>
    public virtual async Task<long> GetPagedCountAsync(string? filterText, string? name, int? subjectId, int? textbookId,
        int? publishingHouseId, CancellationToken cancellationToken = default)
        => await ApplyPublisherFilter(await GetQueryForNavigationPropertiesAsync(), filterText, name, subjectId, textbookId, publishingHouseId)
            .LongCountAsync(cancellationToken);

    protected virtual async Task<IQueryable<VolumeWithNavigationProperties>> GetQueryForNavigationPropertiesAsync()
    {
        var dbContext = await GetDbContextAsync();
        // The subject key is cast to int? so that both keys of that join have one type. A volume
        // with no SubjectId, or with one that matches no subject, still lists with Subject null,
        // just as a volume with no matching textbook lists with Textbook null.
        return from volume in dbContext.Set<Volume>()
               join textbook in dbContext.Set<Textbook>() on volume.TextbookId equals textbook.Id into textbooks
               from textbook in textbooks.DefaultIfEmpty()
               join subject in dbContext.Set<Subject>() on volume.SubjectId equals (int?)subject.Id into subjects
               from subject in subjects.DefaultIfEmpty()
               select new VolumeWithNavigationProperties { Volume = volume, Textbook = textbook, Subject = subject };
    }

    /// <summary>
    /// Follows the same rules as the textbook filter, on Volume columns. The grade and term bounds
    /// are inclusive: gradeNoMin 7 with gradeNoMax 9 keeps grades 7, 8 and 9. textbookId and
    /// subjectId compare the volume's own foreign keys.
    /// </summary>
    protected virtual IQueryable<VolumeWithNavigationProperties> ApplyFilter(IQueryable<VolumeWithNavigationProperties> query,
        string? filterText, string? name, string? shortName, string? description, bool? published, int? gradeNoMin, int? gradeNoMax,
        int? termNoMin, int? termNoMax, int? textbookId, int? subjectId)
    {
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.Volume.Name!.Contains(filterText!) ||
                                                                  e.Volume.ShortName!.Contains(filterText!) ||
                                                                  e.Volume.Description!.Contains(filterText!))
            .WhereIf(!string.IsNullOrWhiteSpace(name), e => e.Volume.Name!.Contains(name!))
            .WhereIf(!string.IsNullOrWhiteSpace(shortName), e => e.Volume.ShortName!.Contains(shortName!))
            .WhereIf(!string.IsNullOrWhiteSpace(description), e => e.Volume.Description!.Contains(description!))
            .WhereIf(published.HasValue, e => e.Volume.Published == published)
            .WhereIf(gradeNoMin.HasValue, e => e.Volume.GradeNo >= gradeNoMin)
            .WhereIf(gradeNoMax.HasValue, e => e.Volume.GradeNo <= gradeNoMax)
            .WhereIf(termNoMin.HasValue, e => e.Volume.TermNo >= termNoMin)
            .WhereIf(termNoMax.HasValue, e => e.Volume.TermNo <= termNoMax)
            .WhereIf(textbookId.HasValue, e => e.Volume.TextbookId == textbookId)
            .WhereIf(subjectId.HasValue, e => e.Volume.SubjectId == subjectId);
    }

    /// <summary>
    /// Reuses ApplyFilter with null for shortName, description, published and the grade and term
    /// bounds, which switches those filters off, then adds the publisher test. That test reads
    /// PublishingHouseId from the left-joined textbook. When publishingHouseId is given, a volume
    /// with no matching textbook row has null there, equals no value and drops out. When
    /// publishingHouseId is null, the test is skipped and such volumes stay.
    /// </summary>
    protected virtual IQueryable<VolumeWithNavigationProperties> ApplyPublisherFilter(IQueryable<VolumeWithNavigationProperties> query,
        string? filterText, string? name, int? subjectId, int? textbookId, int? publishingHouseId)
    {
        return ApplyFilter(query, filterText, name, null, null, null, null, null, null, null, textbookId, subjectId)
            .WhereIf(publishingHouseId.HasValue, e => e.Textbook!.PublishingHouseId == publishingHouseId);
    }
}

/// <summary>
/// Units join their volume, textbook and subject, and offer the same plain and drill-down queries
/// as volumes.
/// </summary>
public class EfCoreUnitRepository : EfCoreRepository<RenraTiaDbContext, Unit, int>, IUnitRepository, ITransientDependency
{
    private const string DefaultSorting = "Unit.Sort, Unit.Id";

    public EfCoreUnitRepository(IDbContextProvider<RenraTiaDbContext> dbContextProvider) : base(dbContextProvider) { }

    public virtual async Task<UnitWithNavigationProperties> GetWithNavigationPropertiesAsync(int id, CancellationToken cancellationToken = default)
        => await (await GetQueryForNavigationPropertiesAsync()).FirstOrDefaultAsync(e => e.Unit.Id == id, cancellationToken)
           ?? throw new EntityNotFoundException(typeof(Unit), id);

    public virtual async Task<List<UnitWithNavigationProperties>> GetListWithNavigationPropertiesAsync(string? filterText = null,
        string? name = null, string? shortName = null, string? title = null, string? description = null, bool? published = null,
        int? volumeId = null, int? textbookId = null, int? subjectId = null, string? sorting = null, int maxResultCount = int.MaxValue,
        int skipCount = 0, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryForNavigationPropertiesAsync(), filterText, name, shortName, title, description, published,
            volumeId, textbookId, subjectId);
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? DefaultSorting : "Unit." + sorting);
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    public virtual async Task<long> GetCountAsync(string? filterText = null, string? name = null, string? shortName = null, string? title = null,
        string? description = null, bool? published = null, int? volumeId = null, int? textbookId = null, int? subjectId = null,
        CancellationToken cancellationToken = default)
        => await ApplyFilter(await GetQueryForNavigationPropertiesAsync(), filterText, name, shortName, title, description, published,
            volumeId, textbookId, subjectId).LongCountAsync(cancellationToken);

    public virtual async Task DeleteAllAsync(string? filterText = null, string? name = null, string? shortName = null, string? title = null,
        string? description = null, bool? published = null, int? volumeId = null, int? textbookId = null, int? subjectId = null,
        CancellationToken cancellationToken = default)
    {
        var rows = await ApplyFilter(await GetQueryForNavigationPropertiesAsync(), filterText, name, shortName, title, description, published,
            volumeId, textbookId, subjectId).ToListAsync(cancellationToken);
        await DeleteManyAsync(rows.Select(r => r.Unit), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Drill-down list for units. It narrows by volume as well as by subject, textbook and
    /// publishing house.
    /// </summary>
    public virtual async Task<List<UnitWithNavigationProperties>> GetPagedListWithNavigationPropertiesAsync(string? filterText, string? name,
        int? subjectId, int? textbookId, int? volumeId, int? publishingHouseId, string? sorting = null, int maxResultCount = int.MaxValue,
        int skipCount = 0, CancellationToken cancellationToken = default)
    {
        var query = ApplyPublisherFilter(await GetQueryForNavigationPropertiesAsync(), filterText, name, subjectId, textbookId, volumeId,
            publishingHouseId);
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? DefaultSorting : "Unit." + sorting);
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    public virtual async Task<long> GetPagedCountAsync(string? filterText, string? name, int? subjectId, int? textbookId, int? volumeId,
        int? publishingHouseId, CancellationToken cancellationToken = default)
        => await ApplyPublisherFilter(await GetQueryForNavigationPropertiesAsync(), filterText, name, subjectId, textbookId, volumeId,
            publishingHouseId).LongCountAsync(cancellationToken);

    protected virtual async Task<IQueryable<UnitWithNavigationProperties>> GetQueryForNavigationPropertiesAsync()
    {
        var dbContext = await GetDbContextAsync();
        // Three left joins, each on one of the unit's own foreign keys. The textbook comes from
        // Unit.TextbookId directly, not through the joined volume. Each unit yields one row, with
        // null for any navigation whose row is missing.
        return from unit in dbContext.Set<Unit>()
               join volume in dbContext.Set<Volume>() on unit.VolumeId equals volume.Id into volumes
               from volume in volumes.DefaultIfEmpty()
               join textbook in dbContext.Set<Textbook>() on unit.TextbookId equals textbook.Id into textbooks
               from textbook in textbooks.DefaultIfEmpty()
               join subject in dbContext.Set<Subject>() on unit.SubjectId equals subject.Id into subjects
               from subject in subjects.DefaultIfEmpty()
               select new UnitWithNavigationProperties { Unit = unit, Volume = volume, Textbook = textbook, Subject = subject };
    }

    /// <summary>
    /// filterText matches a substring of Name, ShortName, Title or Description. volumeId,
    /// textbookId and subjectId compare the unit's own keys, not the joined rows.
    /// </summary>
    protected virtual IQueryable<UnitWithNavigationProperties> ApplyFilter(IQueryable<UnitWithNavigationProperties> query, string? filterText,
        string? name, string? shortName, string? title, string? description, bool? published, int? volumeId, int? textbookId, int? subjectId)
    {
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.Unit.Name!.Contains(filterText!) ||
                                                                  e.Unit.ShortName!.Contains(filterText!) ||
                                                                  e.Unit.Title!.Contains(filterText!) ||
                                                                  e.Unit.Description!.Contains(filterText!))
            .WhereIf(!string.IsNullOrWhiteSpace(name), e => e.Unit.Name!.Contains(name!))
            .WhereIf(!string.IsNullOrWhiteSpace(shortName), e => e.Unit.ShortName!.Contains(shortName!))
            .WhereIf(!string.IsNullOrWhiteSpace(title), e => e.Unit.Title!.Contains(title!))
            .WhereIf(!string.IsNullOrWhiteSpace(description), e => e.Unit.Description!.Contains(description!))
            .WhereIf(published.HasValue, e => e.Unit.Published == published)
            .WhereIf(volumeId.HasValue, e => e.Unit.VolumeId == volumeId)
            .WhereIf(textbookId.HasValue, e => e.Unit.TextbookId == textbookId)
            .WhereIf(subjectId.HasValue, e => e.Unit.SubjectId == subjectId);
    }

    /// <summary>
    /// Passes name, volumeId, textbookId and subjectId through, switches off shortName, title,
    /// description and published, then tests the publishing house of the textbook joined by
    /// Unit.TextbookId. As with volumes, a unit without a matching textbook drops out only when
    /// publishingHouseId is given.
    /// </summary>
    protected virtual IQueryable<UnitWithNavigationProperties> ApplyPublisherFilter(IQueryable<UnitWithNavigationProperties> query,
        string? filterText, string? name, int? subjectId, int? textbookId, int? volumeId, int? publishingHouseId)
    {
        return ApplyFilter(query, filterText, name, null, null, null, null, volumeId, textbookId, subjectId)
            .WhereIf(publishingHouseId.HasValue, e => e.Textbook!.PublishingHouseId == publishingHouseId);
    }
}
