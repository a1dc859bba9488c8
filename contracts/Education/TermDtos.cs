/*
 * DTOs and app service interface of school terms.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Education;

/// <summary>
/// PagedAndSortedResultRequestDto supplies Sorting as well as paging. Both filters are nullable.
/// </summary>
public class GetTermsInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public TermStatus? Status { get; set; }
}

/// <summary>
/// Has no Status field, so CreateAsync and UpdateAsync cannot set one through this input. The
/// interface offers ActivateAsync and ArchiveAsync as separate calls.
/// </summary>
public class SaveTermInput
{
    /// <summary>
    /// With [Required], ABP's input validation rejects a null, empty or whitespace-only Name.
    /// </summary>
    [Required]
    public string Name { get; set; } = null!;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string? Description { get; set; }
}

public class TermDto
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public string Name { get; set; } = null!;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public TermStatus Status { get; set; }
    public string? Description { get; set; }
    public int ClassCount { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// GetLookupAsync returns a plain List and takes no paging input.
/// </summary>
public interface ITermAppService : IApplicationService
{
    Task<PagedResultDto<TermDto>> GetListAsync(GetTermsInput input);
    Task<TermDto> GetAsync(Guid id);
    Task<List<TermDto>> GetLookupAsync();
    Task<TermDto> CreateAsync(SaveTermInput input);
    Task<TermDto> UpdateAsync(Guid id, SaveTermInput input);
    Task DeleteAsync(Guid id);
    Task<TermDto> ActivateAsync(Guid id);
    Task<TermDto> ArchiveAsync(Guid id);
}
