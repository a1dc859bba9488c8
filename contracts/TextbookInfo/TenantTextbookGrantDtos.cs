/*
 * Tenant textbook grants: the tenants, the catalogue tree with each textbook's grant flag, and the
 * nodes of a tenant's granted textbook tree (textbook, volume, unit).
 */
using Volo.Abp.Application.Services;

namespace RenraTia.TextbookInfo;

/// <summary>
/// Shapes the tenant-grant screen: a list of tenants, a catalogue of publishers each holding
/// textbook rows, and a per-tenant tree that nests textbook, then volume, then unit.
/// GetTextbookTreeAsync and GetGrantedTextbookIdsAsync both read grants for one tenant, the first
/// as flags inside the catalogue and the second as bare ids. SetGrantsAsync takes one tenant and a
/// list of textbook ids.
/// </summary>
public class TenantBriefDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
}

public class PublisherNodeDto
{
    public int Id { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Starts as an empty list, so a publisher with no textbooks yields an empty array rather than
    /// null.
    /// </summary>
    public List<TextbookBriefDto> Textbooks { get; set; } = new();
}

public class TextbookBriefDto
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? ShortName { get; set; }
    public int StageId { get; set; }
    public int StandardYear { get; set; }
    /// <summary>
    /// The part of the row that depends on the tenantId passed to GetTextbookTreeAsync.
    /// </summary>
    public bool Granted { get; set; }
}

public class TextbookNodeDto
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? ShortName { get; set; }
    /// <summary>
    /// The publisher is carried as a string on each textbook node instead of as a parent node, so
    /// the granted tree starts at textbooks.
    /// </summary>
    public string? Publisher { get; set; }
    public int StageId { get; set; }
    public int StandardYear { get; set; }
    /// <summary>
    /// Volumes, and Units below them, start empty, so leaf nodes never hold null child lists.
    /// </summary>
    public List<VolumeNodeDto> Volumes { get; set; } = new();
}

public class VolumeNodeDto
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? ShortName { get; set; }
    public int GradeNo { get; set; }
    public int TermNo { get; set; }
    public List<UnitNodeDto> Units { get; set; } = new();
}

public class UnitNodeDto
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? ShortName { get; set; }
    public int Sort { get; set; }
}

public interface ITenantTextbookGrantAppService : IApplicationService
{
    Task<List<TenantBriefDto>> GetTenantsAsync();
    Task<List<PublisherNodeDto>> GetTextbookTreeAsync(Guid tenantId);
    Task<List<int>> GetGrantedTextbookIdsAsync(Guid tenantId);
    Task SetGrantsAsync(Guid tenantId, List<int> textbookIds);
}
