/*
 * A user's named view (query string) of one page; one view per page may be the default.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.SavedViews;

/// <summary>
/// One named query string per user and PageKey. The constructor sets neither TenantId nor
/// IsDefault, so a new view starts out as not the default.
/// </summary>
public class SavedView : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid UserId { get; protected set; }
    public virtual string PageKey { get; protected set; } = null!;
    public virtual string Name { get; protected set; } = null!;
    public virtual string? QueryString { get; protected set; }
    public virtual bool IsDefault { get; protected set; }

    /// <summary>
    /// Parameterless constructor for materialisation by the ORM.
    /// </summary>
    protected SavedView()
    {
    }

    public SavedView(Guid id, Guid userId, string pageKey, string name, string? queryString) : base(id)
    {
        UserId = userId;
        PageKey = pageKey;
        Name = name;
        QueryString = queryString;
    }

    public virtual void SetQueryString(string? queryString) => QueryString = queryString;

    /// <summary>
    /// Changes only this view. Clearing the flag on the user's other views for the same page is
    /// left to the caller.
    /// </summary>
    public virtual void SetDefault(bool isDefault) => IsDefault = isDefault;
}
