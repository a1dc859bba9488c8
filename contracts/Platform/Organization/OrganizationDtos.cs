/*
 * DTOs and app service interfaces of the organization pages: department tree and members,
 * positions, and each user's data scope.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenraTia.Platform;

/// <summary>
/// Nodes nest through Children, which starts empty, so a leaf serializes with an empty array.
/// GetTreeAsync wraps the nodes in ABP's ListResultDto, whose Items property holds the list.
/// </summary>
public class OrganizationUnitNodeDto
{
    public Guid Id { get; set; }
    public Guid? ParentId { get; set; }
    public string Code { get; set; } = null!;
    public string DisplayName { get; set; } = null!;
    public int MemberCount { get; set; }
    public int TotalMemberCount { get; set; }
    public int Level { get; set; }
    public List<OrganizationUnitNodeDto> Children { get; set; } = [];
}

/// <summary>
/// ParentId is nullable, so a unit can be created with no parent given.
/// </summary>
public class CreateOrganizationUnitDto
{
    public string DisplayName { get; set; } = null!;
    public Guid? ParentId { get; set; }
}

/// <summary>
/// RenameAsync can change only DisplayName, because neither the parent nor the code appears in this
/// DTO.
/// </summary>
public class UpdateOrganizationUnitDto
{
    public string DisplayName { get; set; } = null!;
}

/// <summary>
/// OrganizationUnitId is nullable. ExcludeMembers is a plain bool, so it binds as false when left
/// out.
/// </summary>
public class GetOrganizationUnitMembersInput : PagedResultRequestDto
{
    public Guid? OrganizationUnitId { get; set; }
    public bool ExcludeMembers { get; set; }
    public string? FilterText { get; set; }
}

/// <summary>
/// DisplayName is non-null, while Name, Surname and Email are nullable. DepartmentNames is one
/// string, not a list.
/// </summary>
public class OrganizationUnitMemberDto
{
    public Guid UserId { get; set; }
    public string UserName { get; set; } = null!;
    public string? Name { get; set; }
    public string? Surname { get; set; }
    public string? Email { get; set; }
    public string DisplayName { get; set; } = null!;
    public string? DepartmentNames { get; set; }
}

/// <summary>
/// AddMemberAsync takes the unit id as an argument and the user id in this body. RemoveMemberAsync
/// takes both ids as plain arguments.
/// </summary>
public class OrganizationUnitMemberInput
{
    public Guid UserId { get; set; }
}

public class DepartmentLookupDto
{
    public Guid Id { get; set; }
    public string DisplayName { get; set; } = null!;
}

/// <summary>
/// GetLookupAsync returns the same DepartmentLookupDto shape as
/// IPositionsAppService.GetDepartmentsAsync.
/// </summary>
public interface IOrganizationUnitsAppService : IApplicationService
{
    Task<ListResultDto<OrganizationUnitNodeDto>> GetTreeAsync();
    Task<OrganizationUnitNodeDto> CreateAsync(CreateOrganizationUnitDto input);
    Task<OrganizationUnitNodeDto> RenameAsync(Guid id, UpdateOrganizationUnitDto input);
    Task DeleteAsync(Guid id);
    Task<PagedResultDto<OrganizationUnitMemberDto>> GetMembersAsync(GetOrganizationUnitMembersInput input);
    Task AddMemberAsync(Guid id, OrganizationUnitMemberInput input);
    Task RemoveMemberAsync(Guid id, Guid userId);
    Task<ListResultDto<DepartmentLookupDto>> GetLookupAsync();
}

/// <summary>
/// ABP paging plus three optional filters; each filter is nullable.
/// </summary>
public class GetPositionsInput : PagedResultRequestDto
{
    public string? FilterText { get; set; }
    public Guid? DepartmentId { get; set; }
    public bool? IsEnabled { get; set; }
}

/// <summary>
/// Code is required, non-empty and at most 64 characters. Name is required, non-empty and at most
/// 128 characters. DepartmentId is optional, and IsEnabled starts true.
/// </summary>
public class CreateUpdatePositionDto
{
    [Required]
    [StringLength(64)]
    public string Code { get; set; } = null!;

    [Required]
    [StringLength(128)]
    public string Name { get; set; } = null!;

    public Guid? DepartmentId { get; set; }
    public int Sort { get; set; }
    public string? Remark { get; set; }
    public bool IsEnabled { get; set; } = true;
}

/// <summary>
/// DepartmentName is nullable, in step with the nullable DepartmentId.
/// </summary>
public class PositionDto : EntityDto<Guid>
{
    public Guid? DepartmentId { get; set; }
    public string? DepartmentName { get; set; }
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    public int Sort { get; set; }
    public bool IsEnabled { get; set; }
    public string? Remark { get; set; }
    public DateTime CreationTime { get; set; }
}

public interface IPositionsAppService : IApplicationService
{
    Task<PagedResultDto<PositionDto>> GetListAsync(GetPositionsInput input);
    Task<PositionDto> GetAsync(Guid id);
    Task<PositionDto> CreateAsync(CreateUpdatePositionDto input);
    Task<PositionDto> UpdateAsync(Guid id, CreateUpdatePositionDto input);
    Task DeleteAsync(Guid id);
    Task<ListResultDto<DepartmentLookupDto>> GetDepartmentsAsync();
}

/// <summary>
/// Adds no fields, so a listing call can only page, with SkipCount and MaxResultCount.
/// </summary>
public class GetDataScopesInput : PagedResultRequestDto
{
}

public class DataScopeDto
{
    public Guid UserId { get; set; }
    public string? UserName { get; set; }
    public DataScopeType Scope { get; set; }
    public Guid? DepartmentId { get; set; }
    public string? DepartmentName { get; set; }
}

/// <summary>
/// Scope is a DataScopeType enum, and DepartmentId beside it is optional.
/// </summary>
public class UpdateDataScopeDto
{
    public DataScopeType Scope { get; set; }
    public Guid? DepartmentId { get; set; }
}

/// <summary>
/// SetAsync takes this scope input and returns a DataScopeDto.
/// </summary>
public interface IDataScopeAppService : IApplicationService
{
    Task<PagedResultDto<DataScopeDto>> GetListAsync(GetDataScopesInput input);
    Task<DataScopeDto> GetAsync(Guid id);
    Task<DataScopeDto> SetAsync(Guid id, UpdateDataScopeDto input);
}
