/*
 * Repositories of the catalogue with the filtered list, count and delete queries of the admin
 * pages (the same filter arguments for each, in this order), navigation joins, and the publisher
 * drill-down queries of volumes and units.
 */
using Volo.Abp.Domain.Repositories;

namespace RenraTia.TextbookInfo;

/// <summary>
/// Adds filtered list, count and delete queries over publishing houses to the generic ABP
/// repository; all three take the same filter arguments, so a page, its total and a bulk delete can
/// be driven by one set of criteria.
/// </summary>
public interface IPublishingHouseRepository : IRepository<PublishingHouse, int>
{
    /// <summary>
    /// sortMin and sortMax bound Sort; sorting is a text ordering clause; the defaults
    /// maxResultCount int.MaxValue and skipCount 0 ask for everything from the first row.
    /// </summary>
    Task<List<PublishingHouse>> GetListAsync(string? filterText = null, string? name = null, string? description = null, int? sortMin = null,
        int? sortMax = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the list filters without sorting and paging, so it gives the total that matches a
    /// filtered list before it is cut into pages.
    /// </summary>
    Task<long> GetCountAsync(string? filterText = null, string? name = null, string? description = null, int? sortMin = null, int? sortMax = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes exactly the count's filter arguments, so a caller can show the number of rows to be
    /// removed with GetCountAsync before deleting.
    /// </summary>
    Task DeleteAllAsync(string? filterText = null, string? name = null, string? description = null, int? sortMin = null, int? sortMax = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Subjects filter only on filterText and title, with the same sorting and paging arguments as the
/// other repositories.
/// </summary>
public interface ISubjectRepository : IRepository<Subject, int>
{
    Task<List<Subject>> GetListAsync(string? filterText = null, string? title = null, string? sorting = null, int maxResultCount = int.MaxValue,
        int skipCount = 0, CancellationToken cancellationToken = default);

    Task<long> GetCountAsync(string? filterText = null, string? title = null, CancellationToken cancellationToken = default);

    Task DeleteAllAsync(string? filterText = null, string? title = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// Textbook queries return the textbook with its subject and publishing house; stage and standard
/// year are filtered by min/max pairs, subject and publishing house by id, and published by a
/// nullable flag.
/// </summary>
public interface ITextbookRepository : IRepository<Textbook, int>
{
    Task<TextbookWithNavigationProperties> GetWithNavigationPropertiesAsync(int id, CancellationToken cancellationToken = default);

    Task<List<TextbookWithNavigationProperties>> GetListWithNavigationPropertiesAsync(string? filterText = null, string? name = null,
        string? shortName = null, string? description = null, bool? published = null, int? stageIdMin = null, int? stageIdMax = null,
        int? standardYearMin = null, int? standardYearMax = null, int? subjectId = null, int? publishingHouseId = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default);

    Task<long> GetCountAsync(string? filterText = null, string? name = null, string? shortName = null, string? description = null,
        bool? published = null, int? stageIdMin = null, int? stageIdMax = null, int? standardYearMin = null, int? standardYearMax = null,
        int? subjectId = null, int? publishingHouseId = null, CancellationToken cancellationToken = default);

    Task DeleteAllAsync(string? filterText = null, string? name = null, string? shortName = null, string? description = null,
        bool? published = null, int? stageIdMin = null, int? stageIdMax = null, int? standardYearMin = null, int? standardYearMax = null,
        int? subjectId = null, int? publishingHouseId = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// Two query families: the admin list (GetListWithNavigationPropertiesAsync with its count and
/// delete) and the drill-down GetPaged pair, which filters by publishingHouseId although Volume has
/// no such column, so it has to reach the publisher through the volume's textbook.
/// </summary>
public interface IVolumeRepository : IRepository<Volume, int>
{
    Task<VolumeWithNavigationProperties> GetWithNavigationPropertiesAsync(int id, CancellationToken cancellationToken = default);

    Task<List<VolumeWithNavigationProperties>> GetListWithNavigationPropertiesAsync(string? filterText = null, string? name = null,
        string? shortName = null, string? description = null, bool? published = null, int? gradeNoMin = null, int? gradeNoMax = null,
        int? termNoMin = null, int? termNoMax = null, int? textbookId = null, int? subjectId = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default);

    Task<long> GetCountAsync(string? filterText = null, string? name = null, string? shortName = null, string? description = null,
        bool? published = null, int? gradeNoMin = null, int? gradeNoMax = null, int? termNoMin = null, int? termNoMax = null,
        int? textbookId = null, int? subjectId = null, CancellationToken cancellationToken = default);

    Task DeleteAllAsync(string? filterText = null, string? name = null, string? shortName = null, string? description = null,
        bool? published = null, int? gradeNoMin = null, int? gradeNoMax = null, int? termNoMin = null, int? termNoMax = null,
        int? textbookId = null, int? subjectId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// filterText and name have no defaults here, so callers pass them explicitly, even as null;
    /// the count below takes the same five filters so totals match the page.
    /// </summary>
    Task<List<VolumeWithNavigationProperties>> GetPagedListWithNavigationPropertiesAsync(string? filterText, string? name, int? subjectId,
        int? textbookId, int? publishingHouseId, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        CancellationToken cancellationToken = default);

    Task<long> GetPagedCountAsync(string? filterText, string? name, int? subjectId, int? textbookId, int? publishingHouseId,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Unit queries add volumeId to the textbook and subject filters; units have no numeric range
/// filters, unlike volumes and textbooks.
/// </summary>
public interface IUnitRepository : IRepository<Unit, int>
{
    Task<UnitWithNavigationProperties> GetWithNavigationPropertiesAsync(int id, CancellationToken cancellationToken = default);

    Task<List<UnitWithNavigationProperties>> GetListWithNavigationPropertiesAsync(string? filterText = null, string? name = null,
        string? shortName = null, string? title = null, string? description = null, bool? published = null, int? volumeId = null,
        int? textbookId = null, int? subjectId = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        CancellationToken cancellationToken = default);

    Task<long> GetCountAsync(string? filterText = null, string? name = null, string? shortName = null, string? title = null,
        string? description = null, bool? published = null, int? volumeId = null, int? textbookId = null, int? subjectId = null,
        CancellationToken cancellationToken = default);

    Task DeleteAllAsync(string? filterText = null, string? name = null, string? shortName = null, string? title = null,
        string? description = null, bool? published = null, int? volumeId = null, int? textbookId = null, int? subjectId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Drill-down from publisher to subject, textbook and volume; publishingHouseId is not a Unit
    /// column, so it is matched through the unit's textbook.
    /// </summary>
    Task<List<UnitWithNavigationProperties>> GetPagedListWithNavigationPropertiesAsync(string? filterText, string? name, int? subjectId,
        int? textbookId, int? volumeId, int? publishingHouseId, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Same six filters as the paged list, in the same order, to give the total for its pages.
    /// </summary>
    Task<long> GetPagedCountAsync(string? filterText, string? name, int? subjectId, int? textbookId, int? volumeId, int? publishingHouseId,
        CancellationToken cancellationToken = default);
}
