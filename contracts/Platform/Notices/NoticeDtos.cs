/*
 * DTOs and the app service interface of internal notices: the admin pages and each user's inbox.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Platform;

/// <summary>
/// SkipCount and MaxResultCount come from ABP's PagedResultRequestDto. The three filters are
/// nullable, so each one can be left out.
/// </summary>
public class GetNoticesInput : PagedResultRequestDto
{
    public string? FilterText { get; set; }
    public NoticeType? Type { get; set; }
    public bool? IsPublished { get; set; }
}

/// <summary>
/// OnlyUnread is a plain bool, so an omitted value binds as false.
/// </summary>
public class GetMyNoticesInput : PagedResultRequestDto
{
    public bool OnlyUnread { get; set; }
}

/// <summary>
/// CreateAsync and UpdateAsync share this DTO. ABP checks the data annotations before the method
/// body runs. Title and Content must both be present and non-empty, because Required rejects empty
/// strings. Title may hold at most 256 characters, while Content has no length cap. TargetKey may
/// be null, but a given value can't exceed 128 characters.
/// </summary>
public class CreateUpdateNoticeDto
{
    [Required]
    [StringLength(256)]
    public string Title { get; set; } = null!;
    [Required]
    public string Content { get; set; } = null!;
    public NoticeType Type { get; set; }
    public bool IsTop { get; set; }
    public Guid? TargetUserId { get; set; }
    public NoticeTargetType TargetType { get; set; }
    [StringLength(128)]
    public string? TargetKey { get; set; }
}

/// <summary>
/// Id comes from EntityDto&lt;Guid&gt;. IsPublished, PublishTime and IsRead have no field in
/// CreateUpdateNoticeDto, so they can't be set through create or update.
/// </summary>
public class NoticeDto : EntityDto<Guid>
{
    public string Title { get; set; } = null!;
    public string Content { get; set; } = null!;
    public NoticeType Type { get; set; }
    public bool IsTop { get; set; }
    public bool IsPublished { get; set; }
    public DateTime? PublishTime { get; set; }
    public Guid? TargetUserId { get; set; }
    public NoticeTargetType TargetType { get; set; }
    public string? TargetKey { get; set; }
    public DateTime CreationTime { get; set; }
    public bool IsRead { get; set; }
}

/// <summary>
/// AudienceCount is a long, while ReadCount is an int and ReadRate a double.
/// </summary>
public class NoticeStatsDto
{
    public long AudienceCount { get; set; }
    public int ReadCount { get; set; }
    public double ReadRate { get; set; }
    public DateTime? LastReadTime { get; set; }
}

public class NoticeReaderDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string UserName { get; set; } = null!;
    public string? DisplayText { get; set; }
    public DateTime ReadTime { get; set; }
}

/// <summary>
/// GetTargetOptionsAsync returns this type. Both lists start empty, so neither serializes as null.
/// </summary>
public class NoticeTargetOptionsDto
{
    public List<string> RoleNames { get; set; } = new();
    public List<NoticeTargetUnitDto> OrganizationUnits { get; set; } = new();
}

public class NoticeTargetUnitDto
{
    public Guid Id { get; set; }
    public string Code { get; set; } = null!;
    public string DisplayName { get; set; } = null!;
}

/// <summary>
/// GetReadersAsync takes the notice id plus a bare PagedResultRequestDto, so readers can be paged
/// but not filtered.
/// </summary>
public interface INoticesAppService : IApplicationService
{
    Task<PagedResultDto<NoticeDto>> GetListAsync(GetNoticesInput input);
    Task<NoticeDto> GetAsync(Guid id);
    Task<NoticeDto> CreateAsync(CreateUpdateNoticeDto input);
    Task<NoticeDto> UpdateAsync(Guid id, CreateUpdateNoticeDto input);
    Task DeleteAsync(Guid id);
    Task PublishAsync(Guid id);
    Task RevokeAsync(Guid id);
    Task<PagedResultDto<NoticeDto>> GetMyAsync(GetMyNoticesInput input);
    Task MarkReadAsync(Guid id);
    Task<int> GetUnreadCountAsync();
    Task<NoticeStatsDto> GetStatsAsync(Guid id);
    Task<PagedResultDto<NoticeReaderDto>> GetReadersAsync(Guid id, PagedResultRequestDto input);
    Task<NoticeTargetOptionsDto> GetTargetOptionsAsync();
}
