/*
 * Stand-in for Volo.Abp.Identity.Domain (services): the user and role repositories, the user store
 * behind Microsoft's UserManager (passwords, roles, two-factor, authenticator keys, recovery codes),
 * IdentityUserManager, OrganizationUnitManager and IdentityResult.CheckErrors.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.Domain.Services;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Identity
{
    public interface IIdentityUserRepository : IBasicRepository<IdentityUser, Guid>
    {
        Task<IdentityUser?> FindByNormalizedUserNameAsync(string normalizedUserName, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<IdentityUser?> FindByNormalizedEmailAsync(string normalizedEmail, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<List<string>> GetRoleNamesAsync(Guid id, CancellationToken cancellationToken = default);
        Task<List<OrganizationUnit>> GetOrganizationUnitsAsync(Guid id, bool includeDetails = false, CancellationToken cancellationToken = default);
        Task<List<IdentityUser>> GetListByIdsAsync(IEnumerable<Guid> ids, bool includeDetails = false, CancellationToken cancellationToken = default);
        Task<List<Guid>> GetUserIdListByRoleIdAsync(Guid roleId, CancellationToken cancellationToken = default);
        Task<List<IdentityUser>> GetUsersInOrganizationUnitAsync(Guid organizationId, CancellationToken cancellationToken = default);
        Task<long> GetCountAsync(string? filter = null, Guid? roleId = null, Guid? organizationUnitId = null, string? userName = null,
            string? phoneNumber = null, string? emailAddress = null, string? name = null, string? surname = null, bool? isLockedOut = null,
            bool? notActive = null, bool? emailConfirmed = null, bool? isExternal = null, DateTime? maxCreationTime = null,
            DateTime? minCreationTime = null, DateTime? maxModifitionTime = null, DateTime? minModifitionTime = null,
            CancellationToken cancellationToken = default);
    }

    public interface IIdentityRoleRepository : IBasicRepository<IdentityRole, Guid>
    {
        Task<IdentityRole?> FindByNormalizedNameAsync(string normalizedRoleName, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<List<IdentityRole>> GetListAsync(string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0, string? filter = null,
            bool includeDetails = false, CancellationToken cancellationToken = default);
    }

    public class EfCoreIdentityUserRepository : EfCoreRepository<DbContext, IdentityUser, Guid>, IIdentityUserRepository, ITransientDependency
    {
        public EfCoreIdentityUserRepository(IDbContextProvider<DbContext> dbContextProvider) : base(dbContextProvider) { }

        public virtual async Task<IdentityUser?> FindByNormalizedUserNameAsync(string normalizedUserName, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await (await QueryAsync(includeDetails)).FirstOrDefaultAsync(u => u.NormalizedUserName == normalizedUserName, cancellationToken);

        public virtual async Task<IdentityUser?> FindByNormalizedEmailAsync(string normalizedEmail, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await (await QueryAsync(includeDetails)).FirstOrDefaultAsync(u => u.NormalizedEmail == normalizedEmail, cancellationToken);

        /// <summary>
        /// ABP's repository also returns the roles a user gets through the organization units they
        /// belong to. This stub joins only the user's direct role rows, so the role lists and the
        /// role checks built on it see direct roles alone.
        /// </summary>
        public virtual async Task<List<string>> GetRoleNamesAsync(Guid id, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            return await (from userRole in dbContext.Set<IdentityUserRole>()
                          join role in dbContext.Set<IdentityRole>() on userRole.RoleId equals role.Id
                          where userRole.UserId == id
                          select role.Name).ToListAsync(cancellationToken);
        }

        /// <summary>
        /// includeDetails is not used here, whereas ABP's version loads the units' details when it
        /// is set.
        /// </summary>
        public virtual async Task<List<OrganizationUnit>> GetOrganizationUnitsAsync(Guid id, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            return await (from userOu in dbContext.Set<IdentityUserOrganizationUnit>()
                          join ou in dbContext.Set<OrganizationUnit>() on userOu.OrganizationUnitId equals ou.Id
                          where userOu.UserId == id
                          select ou).ToListAsync(cancellationToken);
        }

        public virtual async Task<List<IdentityUser>> GetListByIdsAsync(IEnumerable<Guid> ids, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            var idList = ids.ToList();
            return await (await QueryAsync(includeDetails)).Where(u => idList.Contains(u.Id)).ToListAsync(cancellationToken);
        }

        public virtual async Task<List<Guid>> GetUserIdListByRoleIdAsync(Guid roleId, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            return await (from userRole in dbContext.Set<IdentityUserRole>()
                          join user in dbContext.Set<IdentityUser>() on userRole.UserId equals user.Id
                          where userRole.RoleId == roleId
                          select user.Id).ToListAsync(cancellationToken);
        }

        public virtual async Task<List<IdentityUser>> GetUsersInOrganizationUnitAsync(Guid organizationId, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            return await (from userOu in dbContext.Set<IdentityUserOrganizationUnit>()
                          join user in dbContext.Set<IdentityUser>() on userOu.UserId equals user.Id
                          where userOu.OrganizationUnitId == organizationId
                          select user).ToListAsync(cancellationToken);
        }

        public virtual async Task<long> GetCountAsync(string? filter = null, Guid? roleId = null, Guid? organizationUnitId = null, string? userName = null,
            string? phoneNumber = null, string? emailAddress = null, string? name = null, string? surname = null, bool? isLockedOut = null,
            bool? notActive = null, bool? emailConfirmed = null, bool? isExternal = null, DateTime? maxCreationTime = null,
            DateTime? minCreationTime = null, DateTime? maxModifitionTime = null, DateTime? minModifitionTime = null,
            CancellationToken cancellationToken = default)
        {
            // This stub accepts isLockedOut and the two modification-time bounds but never applies
            // them, whereas ABP's repository filters on all three.
            var dbContext = await GetDbContextAsync();
            var query = dbContext.Set<IdentityUser>().AsQueryable()
                .WhereIf(!filter.IsNullOrWhiteSpace(), u => u.UserName.Contains(filter!) || u.Email.Contains(filter!) || (u.Name != null && u.Name.Contains(filter!)))
                .WhereIf(roleId.HasValue, u => dbContext.Set<IdentityUserRole>().Any(r => r.UserId == u.Id && r.RoleId == roleId))
                .WhereIf(organizationUnitId.HasValue, u => dbContext.Set<IdentityUserOrganizationUnit>().Any(o => o.UserId == u.Id && o.OrganizationUnitId == organizationUnitId))
                .WhereIf(!userName.IsNullOrWhiteSpace(), u => u.UserName == userName)
                .WhereIf(!phoneNumber.IsNullOrWhiteSpace(), u => u.PhoneNumber == phoneNumber)
                .WhereIf(!emailAddress.IsNullOrWhiteSpace(), u => u.Email == emailAddress)
                .WhereIf(!name.IsNullOrWhiteSpace(), u => u.Name == name)
                .WhereIf(!surname.IsNullOrWhiteSpace(), u => u.Surname == surname)
                .WhereIf(notActive.HasValue, u => u.IsActive == !notActive)
                .WhereIf(emailConfirmed.HasValue, u => u.EmailConfirmed == emailConfirmed)
                .WhereIf(isExternal.HasValue, u => u.IsExternal == isExternal)
                .WhereIf(maxCreationTime.HasValue, u => u.CreationTime <= maxCreationTime)
                .WhereIf(minCreationTime.HasValue, u => u.CreationTime >= minCreationTime);
            return await query.LongCountAsync(cancellationToken);
        }
    }

    public class EfCoreIdentityRoleRepository : EfCoreRepository<DbContext, IdentityRole, Guid>, IIdentityRoleRepository, ITransientDependency
    {
        public EfCoreIdentityRoleRepository(IDbContextProvider<DbContext> dbContextProvider) : base(dbContextProvider) { }

        /// <summary>
        /// includeDetails is ignored here, whereas ABP's repository includes the role's claims when
        /// it is set.
        /// </summary>
        public virtual async Task<IdentityRole?> FindByNormalizedNameAsync(string normalizedRoleName, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await (await GetQueryableAsync()).FirstOrDefaultAsync(r => r.NormalizedName == normalizedRoleName, cancellationToken);

        public virtual async Task<List<IdentityRole>> GetListAsync(string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
            string? filter = null, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            var query = (await GetQueryableAsync()).WhereIf(!filter.IsNullOrWhiteSpace(), r => r.Name.Contains(filter!));
            query = sorting.IsNullOrWhiteSpace() ? query.OrderBy(r => r.Name) : System.Linq.Dynamic.Core.DynamicQueryableExtensions.OrderBy(query, sorting!);
            return await query.Skip(skipCount).Take(maxResultCount).ToListAsync(cancellationToken);
        }
    }

    /// <summary>Microsoft Identity store over the user and role repositories.</summary>
    public class IdentityUserStore :
        IUserPasswordStore<IdentityUser>, IUserSecurityStampStore<IdentityUser>, IUserEmailStore<IdentityUser>,
        IUserPhoneNumberStore<IdentityUser>, IUserRoleStore<IdentityUser>, IUserLockoutStore<IdentityUser>,
        IUserTwoFactorStore<IdentityUser>, IUserAuthenticationTokenStore<IdentityUser>, IUserAuthenticatorKeyStore<IdentityUser>,
        IUserTwoFactorRecoveryCodeStore<IdentityUser>, ITransientDependency
    {
        private const string InternalLoginProvider = "[AspNetUserStore]";
        private const string AuthenticatorKeyTokenName = "AuthenticatorKey";
        private const string RecoveryCodeTokenName = "RecoveryCodes";

        private readonly IIdentityUserRepository _userRepository;
        private readonly IIdentityRoleRepository _roleRepository;
        private readonly IGuidGenerator _guidGenerator;

        public IdentityUserStore(IIdentityUserRepository userRepository, IIdentityRoleRepository roleRepository, IGuidGenerator guidGenerator)
        {
            _userRepository = userRepository;
            _roleRepository = roleRepository;
            _guidGenerator = guidGenerator;
        }

        public void Dispose() { }

        public Task<string> GetUserIdAsync(IdentityUser user, CancellationToken ct) => Task.FromResult(user.Id.ToString());
        public Task<string?> GetUserNameAsync(IdentityUser user, CancellationToken ct) => Task.FromResult<string?>(user.UserName);
        public Task SetUserNameAsync(IdentityUser user, string? userName, CancellationToken ct) { user.UserName = userName!; return Task.CompletedTask; }
        public Task<string?> GetNormalizedUserNameAsync(IdentityUser user, CancellationToken ct) => Task.FromResult<string?>(user.NormalizedUserName);
        public Task SetNormalizedUserNameAsync(IdentityUser user, string? normalizedName, CancellationToken ct) { user.NormalizedUserName = normalizedName!; return Task.CompletedTask; }

        public async Task<IdentityResult> CreateAsync(IdentityUser user, CancellationToken ct)
        {
            await _userRepository.InsertAsync(user, true, ct);
            return IdentityResult.Success;
        }

        /// <summary>
        /// This stub always reports Success. ABP's store returns a ConcurrencyFailure result when
        /// the update hits a concurrency conflict.
        /// </summary>
        public async Task<IdentityResult> UpdateAsync(IdentityUser user, CancellationToken ct)
        {
            await _userRepository.UpdateAsync(user, true, ct);
            return IdentityResult.Success;
        }

        public async Task<IdentityResult> DeleteAsync(IdentityUser user, CancellationToken ct)
        {
            await _userRepository.DeleteAsync(user, true, ct);
            return IdentityResult.Success;
        }

        public Task<IdentityUser?> FindByIdAsync(string userId, CancellationToken ct) => _userRepository.FindAsync(Guid.Parse(userId), true, ct);
        public Task<IdentityUser?> FindByNameAsync(string normalizedUserName, CancellationToken ct) => _userRepository.FindByNormalizedUserNameAsync(normalizedUserName, true, ct);

        public Task SetPasswordHashAsync(IdentityUser user, string? passwordHash, CancellationToken ct)
        {
            user.PasswordHash = passwordHash;
            user.LastPasswordChangeTime = DateTimeOffset.UtcNow;
            return Task.CompletedTask;
        }

        public Task<string?> GetPasswordHashAsync(IdentityUser user, CancellationToken ct) => Task.FromResult(user.PasswordHash);
        public Task<bool> HasPasswordAsync(IdentityUser user, CancellationToken ct) => Task.FromResult(user.PasswordHash != null);
        public Task SetSecurityStampAsync(IdentityUser user, string stamp, CancellationToken ct) { user.SecurityStamp = stamp; return Task.CompletedTask; }
        public Task<string?> GetSecurityStampAsync(IdentityUser user, CancellationToken ct) => Task.FromResult<string?>(user.SecurityStamp);

        public Task SetEmailAsync(IdentityUser user, string? email, CancellationToken ct) { user.Email = email!; return Task.CompletedTask; }
        public Task<string?> GetEmailAsync(IdentityUser user, CancellationToken ct) => Task.FromResult<string?>(user.Email);
        public Task<bool> GetEmailConfirmedAsync(IdentityUser user, CancellationToken ct) => Task.FromResult(user.EmailConfirmed);
        public Task SetEmailConfirmedAsync(IdentityUser user, bool confirmed, CancellationToken ct) { user.EmailConfirmed = confirmed; return Task.CompletedTask; }
        public Task<IdentityUser?> FindByEmailAsync(string normalizedEmail, CancellationToken ct) => _userRepository.FindByNormalizedEmailAsync(normalizedEmail, true, ct);
        public Task<string?> GetNormalizedEmailAsync(IdentityUser user, CancellationToken ct) => Task.FromResult<string?>(user.NormalizedEmail);
        public Task SetNormalizedEmailAsync(IdentityUser user, string? normalizedEmail, CancellationToken ct) { user.NormalizedEmail = normalizedEmail!; return Task.CompletedTask; }

        public Task SetPhoneNumberAsync(IdentityUser user, string? phoneNumber, CancellationToken ct) { user.PhoneNumber = phoneNumber; return Task.CompletedTask; }
        public Task<string?> GetPhoneNumberAsync(IdentityUser user, CancellationToken ct) => Task.FromResult(user.PhoneNumber);
        public Task<bool> GetPhoneNumberConfirmedAsync(IdentityUser user, CancellationToken ct) => Task.FromResult(user.PhoneNumberConfirmed);
        public Task SetPhoneNumberConfirmedAsync(IdentityUser user, bool confirmed, CancellationToken ct) { user.PhoneNumberConfirmed = confirmed; return Task.CompletedTask; }

        public async Task AddToRoleAsync(IdentityUser user, string normalizedRoleName, CancellationToken ct)
        {
            var role = await _roleRepository.FindByNormalizedNameAsync(normalizedRoleName, cancellationToken: ct)
                       ?? throw new AbpException("Could not find a role with the name " + normalizedRoleName);
            user.AddRole(role.Id);
        }

        public async Task RemoveFromRoleAsync(IdentityUser user, string normalizedRoleName, CancellationToken ct)
        {
            var role = await _roleRepository.FindByNormalizedNameAsync(normalizedRoleName, cancellationToken: ct);
            if (role != null)
            {
                user.RemoveRole(role.Id);
            }
        }

        public async Task<IList<string>> GetRolesAsync(IdentityUser user, CancellationToken ct) => await _userRepository.GetRoleNamesAsync(user.Id, ct);

        public async Task<bool> IsInRoleAsync(IdentityUser user, string normalizedRoleName, CancellationToken ct)
        {
            var role = await _roleRepository.FindByNormalizedNameAsync(normalizedRoleName, cancellationToken: ct);
            return role != null && (user.IsInRole(role.Id) || (await _userRepository.GetRoleNamesAsync(user.Id, ct)).Contains(role.Name));
        }

        public async Task<IList<IdentityUser>> GetUsersInRoleAsync(string normalizedRoleName, CancellationToken ct)
        {
            var role = await _roleRepository.FindByNormalizedNameAsync(normalizedRoleName, cancellationToken: ct);
            return role == null ? [] : await _userRepository.GetListByIdsAsync(await _userRepository.GetUserIdListByRoleIdAsync(role.Id, ct), false, ct);
        }

        public Task<DateTimeOffset?> GetLockoutEndDateAsync(IdentityUser user, CancellationToken ct) => Task.FromResult(user.LockoutEnd);
        public Task SetLockoutEndDateAsync(IdentityUser user, DateTimeOffset? lockoutEnd, CancellationToken ct) { user.LockoutEnd = lockoutEnd; return Task.CompletedTask; }
        public Task<int> IncrementAccessFailedCountAsync(IdentityUser user, CancellationToken ct) => Task.FromResult(++user.AccessFailedCount);
        public Task ResetAccessFailedCountAsync(IdentityUser user, CancellationToken ct) { user.AccessFailedCount = 0; return Task.CompletedTask; }
        public Task<int> GetAccessFailedCountAsync(IdentityUser user, CancellationToken ct) => Task.FromResult(user.AccessFailedCount);
        public Task<bool> GetLockoutEnabledAsync(IdentityUser user, CancellationToken ct) => Task.FromResult(user.LockoutEnabled);
        public Task SetLockoutEnabledAsync(IdentityUser user, bool enabled, CancellationToken ct) { user.LockoutEnabled = enabled; return Task.CompletedTask; }

        public Task SetTwoFactorEnabledAsync(IdentityUser user, bool enabled, CancellationToken ct) { user.TwoFactorEnabled = enabled; return Task.CompletedTask; }
        public Task<bool> GetTwoFactorEnabledAsync(IdentityUser user, CancellationToken ct) => Task.FromResult(user.TwoFactorEnabled);

        public Task SetTokenAsync(IdentityUser user, string loginProvider, string name, string? value, CancellationToken ct)
        {
            user.SetToken(loginProvider, name, value);
            return Task.CompletedTask;
        }

        public Task RemoveTokenAsync(IdentityUser user, string loginProvider, string name, CancellationToken ct)
        {
            user.RemoveToken(loginProvider, name);
            return Task.CompletedTask;
        }

        public Task<string?> GetTokenAsync(IdentityUser user, string loginProvider, string name, CancellationToken ct)
            => Task.FromResult(user.FindToken(loginProvider, name)?.Value);

        public Task SetAuthenticatorKeyAsync(IdentityUser user, string key, CancellationToken ct) => SetTokenAsync(user, InternalLoginProvider, AuthenticatorKeyTokenName, key, ct);
        public Task<string?> GetAuthenticatorKeyAsync(IdentityUser user, CancellationToken ct) => GetTokenAsync(user, InternalLoginProvider, AuthenticatorKeyTokenName, ct);

        public Task ReplaceCodesAsync(IdentityUser user, IEnumerable<string> recoveryCodes, CancellationToken ct)
            => SetTokenAsync(user, InternalLoginProvider, RecoveryCodeTokenName, string.Join(";", recoveryCodes), ct);

        public async Task<bool> RedeemCodeAsync(IdentityUser user, string code, CancellationToken ct)
        {
            var codes = (await GetTokenAsync(user, InternalLoginProvider, RecoveryCodeTokenName, ct) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!codes.Remove(code))
            {
                return false;
            }
            await ReplaceCodesAsync(user, codes, ct);
            return true;
        }

        public async Task<int> CountCodesAsync(IdentityUser user, CancellationToken ct)
            => (await GetTokenAsync(user, InternalLoginProvider, RecoveryCodeTokenName, ct) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Length;
    }

    public class IdentityUserManager : UserManager<IdentityUser>, IDomainService
    {
        private readonly IIdentityUserRepository _userRepository;
        private readonly IRepository<OrganizationUnit, Guid> _organizationUnitRepository;

        public IdentityUserManager(IdentityUserStore store, IIdentityUserRepository userRepository, IRepository<OrganizationUnit, Guid> organizationUnitRepository,
            IOptions<IdentityOptions> optionsAccessor, IPasswordHasher<IdentityUser> passwordHasher,
            IEnumerable<IUserValidator<IdentityUser>> userValidators, IEnumerable<IPasswordValidator<IdentityUser>> passwordValidators,
            ILookupNormalizer keyNormalizer, IdentityErrorDescriber errors, IServiceProvider services, ILogger<IdentityUserManager> logger)
            : base(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger)
        {
            _userRepository = userRepository;
            _organizationUnitRepository = organizationUnitRepository;
        }

        public virtual async Task<IdentityUser> GetByIdAsync(Guid id)
            => await _userRepository.FindAsync(id) ?? throw new EntityNotFoundException(typeof(IdentityUser), id);

        public virtual async Task<IdentityResult> SetRolesAsync(IdentityUser user, IEnumerable<string> roleNames)
        {
            var current = await GetRolesAsync(user);
            var wanted = roleNames.Distinct().ToList();
            var result = await RemoveFromRolesAsync(user, current.Except(wanted));
            return result.Succeeded ? await AddToRolesAsync(user, wanted.Except(current)) : result;
        }

        /// <summary>
        /// ABP's manager also checks the setting for the maximum number of organization units a
        /// user may join, and throws when that limit would be passed. This stub adds the membership
        /// with no limit.
        /// </summary>
        public virtual async Task AddToOrganizationUnitAsync(Guid userId, Guid ouId)
        {
            var user = await _userRepository.GetAsync(userId);
            var ou = await _organizationUnitRepository.GetAsync(ouId);
            user.AddOrganizationUnit(ou.Id);
            await _userRepository.UpdateAsync(user);
        }

        public virtual async Task RemoveFromOrganizationUnitAsync(Guid userId, Guid ouId)
        {
            var user = await _userRepository.GetAsync(userId);
            user.RemoveOrganizationUnit(ouId);
            await _userRepository.UpdateAsync(user);
        }
    }

    public class OrganizationUnitManager : DomainService
    {
        private readonly IRepository<OrganizationUnit, Guid> _repository;

        public OrganizationUnitManager(IRepository<OrganizationUnit, Guid> repository)
        {
            _repository = repository;
        }

        /// <summary>Gives the unit the next code under its parent, validates it and inserts it.</summary>
        public virtual async Task CreateAsync(OrganizationUnit organizationUnit)
        {
            organizationUnit.Code = await GetNextChildCodeAsync(organizationUnit.ParentId);
            await ValidateOrganizationUnitAsync(organizationUnit);
            await _repository.InsertAsync(organizationUnit);
        }

        /// <summary>Validates the changed unit; the caller saves it.</summary>
        public virtual Task UpdateAsync(OrganizationUnit organizationUnit) => ValidateOrganizationUnitAsync(organizationUnit);

        public virtual async Task<string> GetNextChildCodeAsync(Guid? parentId)
        {
            var siblings = await _repository.GetListAsync(ou => ou.ParentId == parentId);
            var last = siblings.OrderBy(ou => ou.Code).LastOrDefault();
            if (last != null)
            {
                return OrganizationUnit.CalculateNextCode(last.Code);
            }
            var parentCode = parentId.HasValue ? (await _repository.GetAsync(parentId.Value)).Code : null;
            return OrganizationUnit.AppendCode(parentCode, OrganizationUnit.CreateCode(1));
        }

        /// <summary>
        /// ABP also removes all user and role memberships of the unit and of each descendant before
        /// deleting them. This stub deletes only the units themselves. It finds descendants by code
        /// prefix: for unit 00001.00002 the prefix 00001.00002. matches 00001.00002.00001 but not
        /// 00001.00003.
        /// </summary>
        public virtual async Task DeleteAsync(Guid id)
        {
            var unit = await _repository.GetAsync(id);
            var children = await _repository.GetListAsync(ou => ou.Code.StartsWith(unit.Code + "."));
            await _repository.DeleteManyAsync(children);
            await _repository.DeleteAsync(unit);
        }

        protected virtual async Task ValidateOrganizationUnitAsync(OrganizationUnit organizationUnit)
        {
            var siblings = await _repository.GetListAsync(ou => ou.ParentId == organizationUnit.ParentId && ou.Id != organizationUnit.Id);
            if (siblings.Any(ou => ou.DisplayName == organizationUnit.DisplayName))
            {
                throw new UserFriendlyException("There is already an organization unit with name " + organizationUnit.DisplayName);
            }
        }
    }
}

namespace Microsoft.AspNetCore.Identity
{
    public static class AbpIdentityResultExtensions
    {
        /// <summary>Throws when the identity operation failed, naming its errors.</summary>
        public static void CheckErrors(this IdentityResult identityResult)
        {
            // ABP throws AbpIdentityResultException, a business exception that carries the
            // localized identity errors. This stub throws a UserFriendlyException whose message
            // joins the error descriptions with commas.
            if (!identityResult.Succeeded)
            {
                throw new Volo.Abp.UserFriendlyException(string.Join(", ", identityResult.Errors.Select(x => x.Description)));
            }
        }
    }
}
