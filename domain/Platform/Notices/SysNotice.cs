/*
 * Internal notices: a notice aimed at everyone, one user, a role or an organization unit, drafted,
 * published and revoked by staff; one SysNoticeRead row per notice and reader.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform;

public enum NoticeType
{
    Notice = 0,
    Announcement = 1
}

public enum NoticeTargetType
{
    All = 0,
    User = 1,
    Role = 2,
    OrgUnit = 3
}

/// <summary>
/// A notice stays a draft until Publish, and Revoke returns it to unpublished; content and
/// targeting change only through Update.
/// </summary>
public class SysNotice : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string Title { get; protected set; } = null!;
    public virtual string Content { get; protected set; } = null!;
    public virtual NoticeType Type { get; protected set; }
    public virtual bool IsTop { get; protected set; }
    public virtual bool IsPublished { get; protected set; }
    public virtual DateTime? PublishTime { get; protected set; }
    /// <summary>
    /// Kept apart from TargetKey; Update overwrites both of them, together with TargetType, on
    /// every call.
    /// </summary>
    public virtual Guid? TargetUserId { get; protected set; }
    public virtual NoticeTargetType TargetType { get; protected set; }
    /// <summary>A role name for Role, an organization unit code for OrgUnit.</summary>
    public virtual string? TargetKey { get; protected set; }

    protected SysNotice()
    {
    }

    public SysNotice(Guid id, string title, string content, NoticeType type, bool isTop, Guid? targetUserId,
        NoticeTargetType targetType, string? targetKey) : base(id)
    {
        Update(title, content, type, isTop, targetUserId, targetType, targetKey);
    }

    /// <summary>
    /// Replaces all content and targeting fields at once and leaves the publish state alone, so
    /// editing a published notice keeps it published.
    /// </summary>
    public void Update(string title, string content, NoticeType type, bool isTop, Guid? targetUserId,
        NoticeTargetType targetType, string? targetKey)
    {
        Title = title;
        Content = content;
        Type = type;
        IsTop = isTop;
        TargetUserId = targetUserId;
        TargetType = targetType;
        TargetKey = targetKey;
    }

    /// <summary>
    /// Calling this on an already published notice, or again after Revoke, overwrites PublishTime
    /// with the new time.
    /// </summary>
    public void Publish(DateTime now)
    {
        IsPublished = true;
        PublishTime = now;
    }

    /// <summary>
    /// Only clears the flag; PublishTime keeps the last publish time.
    /// </summary>
    public void Revoke()
    {
        IsPublished = false;
    }
}

/// <summary>
/// Links a notice to a user by id only; the constructor takes no tenant and leaves TenantId unset.
/// </summary>
public class SysNoticeRead : CreationAuditedEntity<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid NoticeId { get; protected set; }
    public virtual Guid UserId { get; protected set; }

    protected SysNoticeRead()
    {
    }

    public SysNoticeRead(Guid id, Guid noticeId, Guid userId) : base(id)
    {
        NoticeId = noticeId;
        UserId = userId;
    }
}
