/*
 * The textbook catalogue (shared by all tenants): publishing houses, subjects, textbooks, their
 * volumes and the units of a volume. Cover ids point at AppFileDescriptor rows; Guid.Empty or null
 * means no cover. The *WithNavigationProperties classes pair a row with the rows it refers to.
 */
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.TextbookInfo;

/// <summary>
/// Catalogue root row referenced by Textbook.PublishingHouseId; the constructor leaves the int Id
/// at its default, so the key is filled in when the row is inserted, not by the caller.
/// </summary>
public class PublishingHouse : FullAuditedAggregateRoot<int>
{
    public virtual string? Name { get; set; }
    /// <summary>
    /// Sort orders publishing houses in lists; nothing here keeps the values unique, so equal
    /// values tie.
    /// </summary>
    public virtual int Sort { get; set; }
    public virtual string? Description { get; set; }

    /// <summary>
    /// Parameterless constructor kept protected for the ORM to materialize rows; new rows go
    /// through the public constructor.
    /// </summary>
    protected PublishingHouse()
    {
    }

    public PublishingHouse(string? name, int sort, string? description)
    {
        Name = name;
        Sort = sort;
        Description = description;
    }
}

public class Subject : FullAuditedAggregateRoot<int>
{
    public virtual string? Title { get; set; }
    public virtual string? Description { get; set; }

    protected Subject()
    {
    }

    public Subject(string? title, string? description)
    {
        Title = title;
        Description = description;
    }
}

/// <summary>
/// A textbook points at one subject and one publishing house through plain int ids; no navigation
/// properties are declared, so the repository does the joins into TextbookWithNavigationProperties.
/// </summary>
public class Textbook : FullAuditedAggregateRoot<int>
{
    public virtual int SubjectId { get; set; }
    public virtual int PublishingHouseId { get; set; }
    public virtual string? Name { get; set; }
    public virtual string? ShortName { get; set; }
    public virtual int Sort { get; set; }
    public virtual bool Published { get; set; }
    public virtual int StageId { get; set; }
    public virtual string? Description { get; set; }
    /// <summary>
    /// Nullable here, unlike CoverId on Volume and Unit, so code that reads covers across the
    /// catalogue has to handle both null and Guid.Empty.
    /// </summary>
    public virtual Guid? CoverId { get; set; }
    public virtual int ActualId { get; set; }
    public virtual int StandardYear { get; set; }

    protected Textbook()
    {
    }

    public Textbook(int subjectId, int publishingHouseId, string? name, string? shortName, int sort, bool published, int stageId,
        string? description, Guid? coverId, int actualId, int standardYear)
    {
        SubjectId = subjectId;
        PublishingHouseId = publishingHouseId;
        Name = name;
        ShortName = shortName;
        Sort = sort;
        Published = published;
        StageId = stageId;
        Description = description;
        CoverId = coverId;
        ActualId = actualId;
        StandardYear = standardYear;
    }
}

public class Volume : FullAuditedAggregateRoot<int>
{
    public virtual int TextbookId { get; set; }
    /// <summary>
    /// Optional, unlike Unit.SubjectId; the constructor stores it as given and does not derive it
    /// from the textbook.
    /// </summary>
    public virtual int? SubjectId { get; set; }
    public virtual string? Name { get; set; }
    public virtual string? ShortName { get; set; }
    public virtual int Sort { get; set; }
    public virtual Guid CoverId { get; set; }
    public virtual bool Published { get; set; }
    public virtual int ActualId { get; set; }
    /// <summary>
    /// GradeNo and TermNo are plain ints with no range check here; the repository filters them by
    /// min/max pairs.
    /// </summary>
    public virtual int GradeNo { get; set; }
    public virtual int TermNo { get; set; }
    public virtual string? Description { get; set; }

    protected Volume()
    {
    }

    public Volume(int textbookId, int? subjectId, string? name, string? shortName, int sort, Guid coverId, bool published, int actualId,
        int gradeNo, int termNo, string? description)
    {
        TextbookId = textbookId;
        SubjectId = subjectId;
        Name = name;
        ShortName = shortName;
        Sort = sort;
        CoverId = coverId;
        Published = published;
        ActualId = actualId;
        GradeNo = gradeNo;
        TermNo = termNo;
        Description = description;
    }
}

public class Unit : FullAuditedAggregateRoot<int>
{
    /// <summary>
    /// A unit carries its volume, textbook and subject ids side by side; the constructor stores
    /// each as given, so the caller keeps TextbookId and SubjectId in line with the volume's own.
    /// </summary>
    public virtual int VolumeId { get; set; }
    public virtual int TextbookId { get; set; }
    public virtual int SubjectId { get; set; }
    public virtual string? Name { get; set; }
    public virtual string? ShortName { get; set; }
    public virtual int Sort { get; set; }
    public virtual Guid CoverId { get; set; }
    public virtual bool Published { get; set; }
    public virtual int ActualId { get; set; }
    public virtual string? Title { get; set; }
    public virtual string? Description { get; set; }

    protected Unit()
    {
    }

    public Unit(int volumeId, int textbookId, int subjectId, string? name, string? shortName, int sort, Guid coverId, bool published,
        int actualId, string? title, string? description)
    {
        VolumeId = volumeId;
        TextbookId = textbookId;
        SubjectId = subjectId;
        Name = name;
        ShortName = shortName;
        Sort = sort;
        CoverId = coverId;
        Published = published;
        ActualId = actualId;
        Title = title;
        Description = description;
    }
}

/// <summary>
/// Read model, not an entity: Textbook is declared non-null (initialized with null!), so whoever
/// builds this must assign it; Subject and PublishingHouse are nullable for a stored id with no
/// matching row.
/// </summary>
public class TextbookWithNavigationProperties
{
    public Textbook Textbook { get; set; } = null!;
    public Subject? Subject { get; set; }
    public PublishingHouse? PublishingHouse { get; set; }
}

public class VolumeWithNavigationProperties
{
    public Volume Volume { get; set; } = null!;
    public Textbook? Textbook { get; set; }
    public Subject? Subject { get; set; }
}

/// <summary>
/// Same pattern one level deeper: the unit plus the volume, textbook and subject its ids point to,
/// each nullable when no match is found.
/// </summary>
public class UnitWithNavigationProperties
{
    public Unit Unit { get; set; } = null!;
    public Volume? Volume { get; set; }
    public Textbook? Textbook { get; set; }
    public Subject? Subject { get; set; }
}
