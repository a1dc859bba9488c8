/*
 * Domain services that create and update catalogue rows; an update carries the caller's
 * concurrency stamp so a stale edit is refused.
 */
using Volo.Abp.Data;
using Volo.Abp.Domain.Services;

namespace RenraTia.TextbookInfo;

/// <summary>
/// Creates and updates publishing houses through the repository, saving each change at once
/// (autoSave) so the returned entity reflects the stored row, including its int Id after a create.
/// </summary>
public class PublishingHouseManager : DomainService
{
    private readonly IPublishingHouseRepository _repository;

    public PublishingHouseManager(IPublishingHouseRepository repository)
    {
        _repository = repository;
    }

    public virtual async Task<PublishingHouse> CreateAsync(string? name, int sort, string? description)
        => await _repository.InsertAsync(new PublishingHouse(name, sort, description), autoSave: true);

    /// <summary>
    /// Full overwrite: every editable field is replaced, so passing null for name or description
    /// clears it rather than keeping the old value; callers must send the whole record.
    /// </summary>
    public virtual async Task<PublishingHouse> UpdateAsync(int id, string? name, int sort, string? description, string? concurrencyStamp = null)
    {
        // GetAsync throws EntityNotFoundException when no row has this id, so a missing row ends
        // the update before any field is touched.
        var entity = await _repository.GetAsync(id);
        entity.Name = name;
        entity.Sort = sort;
        entity.Description = description;
        // Only a non-null stamp replaces the one just loaded; with null the row keeps the stamp it
        // was read with, so the save cannot detect a concurrent edit. With a stamp, say the caller
        // read "x" and another user has saved since, the save fails with a concurrency error
        // instead of overwriting.
        entity.SetConcurrencyStampIfNotNull(concurrencyStamp);
        return await _repository.UpdateAsync(entity, autoSave: true);
    }
}

/// <summary>
/// Same create/update pattern as PublishingHouseManager, for subjects: immediate save on insert,
/// full overwrite and optional concurrency stamp on update.
/// </summary>
public class SubjectManager : DomainService
{
    private readonly ISubjectRepository _repository;

    public SubjectManager(ISubjectRepository repository)
    {
        _repository = repository;
    }

    public virtual async Task<Subject> CreateAsync(string? title, string? description)
        => await _repository.InsertAsync(new Subject(title, description), autoSave: true);

    public virtual async Task<Subject> UpdateAsync(int id, string? title, string? description, string? concurrencyStamp = null)
    {
        var entity = await _repository.GetAsync(id);
        entity.Title = title;
        entity.Description = description;
        entity.SetConcurrencyStampIfNotNull(concurrencyStamp);
        return await _repository.UpdateAsync(entity, autoSave: true);
    }
}

/// <summary>
/// Textbook writes; subject and publishing house ids are stored as given, with no check here that
/// those rows exist.
/// </summary>
public class TextbookManager : DomainService
{
    private readonly ITextbookRepository _repository;

    public TextbookManager(ITextbookRepository repository)
    {
        _repository = repository;
    }

    public virtual async Task<Textbook> CreateAsync(int subjectId, int publishingHouseId, string? name, string? shortName, int sort,
        bool published, int stageId, string? description, Guid? coverId, int actualId, int standardYear)
        => await _repository.InsertAsync(new Textbook(subjectId, publishingHouseId, name, shortName, sort, published, stageId, description,
            coverId, actualId, standardYear), autoSave: true);

    /// <summary>
    /// Same full-overwrite rule as the other managers: all eleven fields are replaced.
    /// </summary>
    public virtual async Task<Textbook> UpdateAsync(int id, int subjectId, int publishingHouseId, string? name, string? shortName, int sort,
        bool published, int stageId, string? description, Guid? coverId, int actualId, int standardYear, string? concurrencyStamp = null)
    {
        var entity = await _repository.GetAsync(id);
        entity.SubjectId = subjectId;
        entity.PublishingHouseId = publishingHouseId;
        entity.Name = name;
        entity.ShortName = shortName;
        entity.Sort = sort;
        entity.Published = published;
        entity.StageId = stageId;
        entity.Description = description;
        // A null coverId clears the cover, since the nullable value is copied straight onto the
        // entity.
        entity.CoverId = coverId;
        entity.ActualId = actualId;
        entity.StandardYear = standardYear;
        entity.SetConcurrencyStampIfNotNull(concurrencyStamp);
        return await _repository.UpdateAsync(entity, autoSave: true);
    }
}

public class VolumeManager : DomainService
{
    private readonly IVolumeRepository _repository;

    public VolumeManager(IVolumeRepository repository)
    {
        _repository = repository;
    }

    public virtual async Task<Volume> CreateAsync(int textbookId, int? subjectId, string? name, string? shortName, int sort, Guid coverId,
        bool published, int actualId, int gradeNo, int termNo, string? description)
        => await _repository.InsertAsync(new Volume(textbookId, subjectId, name, shortName, sort, coverId, published, actualId, gradeNo,
            termNo, description), autoSave: true);

    public virtual async Task<Volume> UpdateAsync(int id, int textbookId, int? subjectId, string? name, string? shortName, int sort,
        Guid coverId, bool published, int actualId, int gradeNo, int termNo, string? description, string? concurrencyStamp = null)
    {
        var entity = await _repository.GetAsync(id);
        // Changing the textbook or subject here leaves the units of this volume untouched,
        // although they store their own TextbookId and SubjectId.
        entity.TextbookId = textbookId;
        entity.SubjectId = subjectId;
        entity.Name = name;
        entity.ShortName = shortName;
        entity.Sort = sort;
        entity.CoverId = coverId;
        entity.Published = published;
        entity.ActualId = actualId;
        entity.GradeNo = gradeNo;
        entity.TermNo = termNo;
        entity.Description = description;
        entity.SetConcurrencyStampIfNotNull(concurrencyStamp);
        return await _repository.UpdateAsync(entity, autoSave: true);
    }
}

/// <summary>
/// Unit writes; the three parent ids are stored as passed, so the caller keeps them consistent with
/// the chosen volume.
/// </summary>
public class UnitManager : DomainService
{
    private readonly IUnitRepository _repository;

    public UnitManager(IUnitRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Only this create has defaults: title and description may be left out and are then stored as
    /// null.
    /// </summary>
    public virtual async Task<Unit> CreateAsync(int volumeId, int textbookId, int subjectId, string? name, string? shortName, int sort,
        Guid coverId, bool published, int actualId, string? title = null, string? description = null)
        => await _repository.InsertAsync(new Unit(volumeId, textbookId, subjectId, name, shortName, sort, coverId, published, actualId, title,
            description), autoSave: true);

    /// <summary>
    /// Unlike CreateAsync, title and description are required arguments here, and passing null
    /// clears them.
    /// </summary>
    public virtual async Task<Unit> UpdateAsync(int id, int volumeId, int textbookId, int subjectId, string? name, string? shortName,
        int sort, Guid coverId, bool published, int actualId, string? title, string? description, string? concurrencyStamp = null)
    {
        var entity = await _repository.GetAsync(id);
        entity.VolumeId = volumeId;
        entity.TextbookId = textbookId;
        entity.SubjectId = subjectId;
        entity.Name = name;
        entity.ShortName = shortName;
        entity.Sort = sort;
        entity.CoverId = coverId;
        entity.Published = published;
        entity.ActualId = actualId;
        entity.Title = title;
        entity.Description = description;
        entity.SetConcurrencyStampIfNotNull(concurrencyStamp);
        return await _repository.UpdateAsync(entity, autoSave: true);
    }
}
