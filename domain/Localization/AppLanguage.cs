/*
 * A UI language kept in the database, and a database override of one localization text
 * (resource, culture, name) that DatabaseLocalizationResourceContributor lays over the JSON files.
 */
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.Localization;

/// <summary>
/// CultureName can be set only through the constructor. DisplayName and IsEnabled have public
/// setters and can be changed directly.
/// </summary>
public class AppLanguage : AuditedAggregateRoot<Guid>
{
    public virtual string CultureName { get; protected set; } = null!;
    public virtual string DisplayName { get; set; } = null!;
    public virtual bool IsEnabled { get; set; }

    protected AppLanguage()
    {
    }

    public AppLanguage(Guid id, string cultureName, string displayName, bool isEnabled) : base(id)
    {
        // CultureName is stored as given. LanguageManager.CreateAsync is where it is checked
        // against known cultures and existing rows.
        CultureName = cultureName;
        DisplayName = displayName;
        IsEnabled = isEnabled;
    }
}

/// <summary>
/// This is one override text, identified by resource, culture and name. Only Value can change after
/// creation.
/// </summary>
public class AppLocalizationText : AuditedAggregateRoot<Guid>
{
    public virtual string ResourceName { get; protected set; } = null!;
    public virtual string CultureName { get; protected set; } = null!;
    public virtual string Name { get; protected set; } = null!;
    public virtual string Value { get; protected set; } = null!;

    protected AppLocalizationText()
    {
    }

    public AppLocalizationText(Guid id, string resourceName, string cultureName, string name, string value) : base(id)
    {
        ResourceName = resourceName;
        CultureName = cultureName;
        Name = name;
        Value = value;
    }

    /// <summary>
    /// The contributor's cache still holds the old value until
    /// DatabaseLocalizationResourceContributor.Invalidate is called for this resource and culture.
    /// </summary>
    public virtual void SetValue(string value)
    {
        Value = value;
    }
}
