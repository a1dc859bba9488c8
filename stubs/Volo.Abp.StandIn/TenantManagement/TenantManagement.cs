/*
 * Stand-in for Volo.Abp.TenantManagement.Domain and Volo.Abp.AuditLogging.Domain: tenants with their
 * connection strings, the tenant repository, manager and store, and the audit log entities.
 */
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.Domain.Services;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Volo.Abp.TenantManagement
{
    public class Tenant : FullAuditedAggregateRoot<Guid>, IHasEntityVersion
    {
        public virtual string Name { get; protected set; } = null!;
        public virtual string NormalizedName { get; protected set; } = null!;
        public virtual int EntityVersion { get; protected set; }
        public virtual ICollection<TenantConnectionString> ConnectionStrings { get; protected set; } = new List<TenantConnectionString>();

        protected Tenant() { }

        protected internal Tenant(Guid id, string name, string normalizedName) : base(id)
        {
            SetName(name);
            NormalizedName = normalizedName;
        }

        /// <summary>
        /// Only null or whitespace is rejected here. ABP's Tenant also enforces a maximum name
        /// length when the name is set.
        /// </summary>
        protected internal virtual void SetName(string name) => Name = Check.NotNullOrWhiteSpace(name, nameof(name));
        protected internal virtual void SetNormalizedName(string normalizedName) => NormalizedName = normalizedName;

        public virtual string? FindDefaultConnectionString() => FindConnectionString(Volo.Abp.Data.ConnectionStrings.DefaultConnectionStringName);

        public virtual string? FindConnectionString(string name) => ConnectionStrings.FirstOrDefault(c => c.Name == name)?.Value;

        public virtual void SetDefaultConnectionString(string connectionString)
            => SetConnectionString(Volo.Abp.Data.ConnectionStrings.DefaultConnectionStringName, connectionString);

        public virtual void SetConnectionString(string name, string connectionString)
        {
            var existing = ConnectionStrings.FirstOrDefault(c => c.Name == name);
            if (existing == null)
            {
                ConnectionStrings.Add(new TenantConnectionString(Id, name, connectionString));
            }
            else
            {
                existing.SetValue(connectionString);
            }
        }

        public virtual void RemoveDefaultConnectionString() => RemoveConnectionString(Volo.Abp.Data.ConnectionStrings.DefaultConnectionStringName);

        public virtual void RemoveConnectionString(string name)
        {
            var existing = ConnectionStrings.FirstOrDefault(c => c.Name == name);
            if (existing != null)
            {
                ConnectionStrings.Remove(existing);
            }
        }
    }

    public class TenantConnectionString : Entity
    {
        public virtual Guid TenantId { get; protected set; }
        public virtual string Name { get; protected set; } = null!;
        public virtual string Value { get; protected set; } = null!;

        protected TenantConnectionString() { }

        public TenantConnectionString(Guid tenantId, string name, string value)
        {
            TenantId = tenantId;
            Name = name;
            Value = value;
        }

        /// <summary>
        /// The value is stored without the null, whitespace or length checks that ABP's
        /// TenantConnectionString applies.
        /// </summary>
        public virtual void SetValue(string value) => Value = value;

        public override object?[] GetKeys() => [TenantId, Name];
    }

    public interface ITenantRepository : IBasicRepository<Tenant, Guid>
    {
        Task<Tenant?> FindByNameAsync(string normalizedName, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<List<Tenant>> GetListAsync(string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0, string? filter = null,
            bool includeDetails = false, CancellationToken cancellationToken = default);
        Task<long> GetCountAsync(string? filter = null, CancellationToken cancellationToken = default);
    }

    public class EfCoreTenantRepository : EfCoreRepository<DbContext, Tenant, Guid>, ITenantRepository, ITransientDependency
    {
        public EfCoreTenantRepository(IDbContextProvider<DbContext> dbContextProvider) : base(dbContextProvider) { }

        public virtual async Task<Tenant?> FindByNameAsync(string normalizedName, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await (await QueryAsync(includeDetails)).FirstOrDefaultAsync(t => t.NormalizedName == normalizedName, cancellationToken);

        public virtual async Task<List<Tenant>> GetListAsync(string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
            string? filter = null, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            var query = (await QueryAsync(includeDetails)).WhereIf(!filter.IsNullOrWhiteSpace(), t => t.Name.Contains(filter!));
            query = sorting.IsNullOrWhiteSpace() ? query.OrderBy(t => t.Name) : System.Linq.Dynamic.Core.DynamicQueryableExtensions.OrderBy(query, sorting!);
            return await query.Skip(skipCount).Take(maxResultCount).ToListAsync(cancellationToken);
        }

        public virtual async Task<long> GetCountAsync(string? filter = null, CancellationToken cancellationToken = default)
            => await (await GetQueryableAsync()).WhereIf(!filter.IsNullOrWhiteSpace(), t => t.Name.Contains(filter!)).LongCountAsync(cancellationToken);
    }

    public interface ITenantNormalizer
    {
        string? NormalizeName(string? name);
    }

    public class UpperInvariantTenantNormalizer : ITenantNormalizer, ITransientDependency
    {
        public string? NormalizeName(string? name) => name?.Normalize().ToUpperInvariant();
    }

    public interface ITenantManager
    {
        Task<Tenant> CreateAsync(string name);
        Task ChangeNameAsync(Tenant tenant, string name);
    }

    public class TenantManager : DomainService, ITenantManager
    {
        private readonly ITenantRepository _tenantRepository;
        private readonly ITenantNormalizer _normalizer;

        public TenantManager(ITenantRepository tenantRepository, ITenantNormalizer normalizer)
        {
            _tenantRepository = tenantRepository;
            _normalizer = normalizer;
        }

        public virtual async Task<Tenant> CreateAsync(string name)
        {
            var normalized = _normalizer.NormalizeName(name)!;
            await ValidateNameAsync(normalized);
            return new Tenant(GuidGenerator.Create(), name, normalized);
        }

        public virtual async Task ChangeNameAsync(Tenant tenant, string name)
        {
            var normalized = _normalizer.NormalizeName(name)!;
            await ValidateNameAsync(normalized, tenant.Id);
            tenant.SetName(name);
            tenant.SetNormalizedName(normalized);
        }

        protected virtual async Task ValidateNameAsync(string normalizedName, Guid? expectedId = null)
        {
            var existing = await _tenantRepository.FindByNameAsync(normalizedName, false);
            if (existing != null && existing.Id != expectedId)
            {
                throw new BusinessException("Volo.Abp.TenantManagement:DuplicateTenantName").WithData("Name", normalizedName);
            }
        }
    }

    /// <summary>Reads tenants (with their connection strings) from the host database.</summary>
    public class TenantStore : ITenantStore, ITransientDependency
    {
        private readonly ITenantRepository _tenantRepository;
        private readonly ICurrentTenant _currentTenant;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public TenantStore(ITenantRepository tenantRepository, ICurrentTenant currentTenant, IUnitOfWorkManager unitOfWorkManager)
        {
            _tenantRepository = tenantRepository;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
        }

        /// <summary>
        /// The host database is read on every call, while ABP's TenantStore keeps tenant
        /// configurations in a distributed cache. The given name is also upper-cased here before
        /// the lookup, whereas ABP passes the normalized name through unchanged.
        /// </summary>
        public async Task<TenantConfiguration?> FindAsync(string normalizedName)
        {
            using (_currentTenant.Change(null))
            using (_unitOfWorkManager.Begin())
            {
                return ToConfiguration(await _tenantRepository.FindByNameAsync(normalizedName.ToUpperInvariant()));
            }
        }

        public async Task<TenantConfiguration?> FindAsync(Guid id)
        {
            using (_currentTenant.Change(null))
            using (_unitOfWorkManager.Begin())
            {
                return ToConfiguration(await _tenantRepository.FindAsync(id));
            }
        }

        public async Task<IReadOnlyList<TenantConfiguration>> GetListAsync(bool includeDetails = false)
        {
            using (_currentTenant.Change(null))
            using (_unitOfWorkManager.Begin())
            {
                // The includeDetails argument is ignored and connection strings are always loaded,
                // while ABP passes it on to the repository.
                return (await _tenantRepository.GetListAsync(includeDetails: true)).Select(t => ToConfiguration(t)!).ToList();
            }
        }

        private static TenantConfiguration? ToConfiguration(Tenant? tenant)
        {
            if (tenant == null)
            {
                return null;
            }
            var configuration = new TenantConfiguration(tenant.Id, tenant.Name) { NormalizedName = tenant.NormalizedName };
            foreach (var connectionString in tenant.ConnectionStrings)
            {
                configuration.ConnectionStrings![connectionString.Name] = connectionString.Value;
            }
            return configuration;
        }
    }
}

namespace Volo.Abp.AuditLogging
{
    public class AuditLog : AggregateRoot<Guid>, IMultiTenant
    {
        public virtual string? ApplicationName { get; set; }
        public virtual Guid? UserId { get; set; }
        public virtual string? UserName { get; set; }
        public virtual Guid? TenantId { get; set; }
        public virtual string? TenantName { get; set; }
        public virtual DateTime ExecutionTime { get; set; }
        public virtual int ExecutionDuration { get; set; }
        public virtual string? ClientIpAddress { get; set; }
        public virtual string? ClientName { get; set; }
        public virtual string? ClientId { get; set; }
        public virtual string? CorrelationId { get; set; }
        public virtual string? BrowserInfo { get; set; }
        public virtual string? HttpMethod { get; set; }
        public virtual string? Url { get; set; }
        public virtual string? Exceptions { get; set; }
        public virtual string? Comments { get; set; }
        public virtual int? HttpStatusCode { get; set; }
        public virtual ICollection<EntityChange> EntityChanges { get; protected set; } = new List<EntityChange>();
        public virtual ICollection<AuditLogAction> Actions { get; protected set; } = new List<AuditLogAction>();

        protected AuditLog() { }

        public AuditLog(Guid id) : base(id) { }
    }

    public class AuditLogAction : Entity<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }
        public virtual Guid AuditLogId { get; set; }
        public virtual string? ServiceName { get; set; }
        public virtual string? MethodName { get; set; }
        public virtual string? Parameters { get; set; }
        public virtual DateTime ExecutionTime { get; set; }
        public virtual int ExecutionDuration { get; set; }

        protected AuditLogAction() { }

        public AuditLogAction(Guid id, Guid auditLogId, Guid? tenantId = null) : base(id)
        {
            AuditLogId = auditLogId;
            TenantId = tenantId;
        }
    }

    public class EntityChange : Entity<Guid>, IMultiTenant
    {
        public virtual Guid AuditLogId { get; set; }
        public virtual Guid? TenantId { get; set; }
        public virtual DateTime ChangeTime { get; set; }
        public virtual EntityChangeType ChangeType { get; set; }
        public virtual Guid? EntityTenantId { get; set; }
        public virtual string? EntityId { get; set; }
        public virtual string EntityTypeFullName { get; set; } = null!;
        public virtual ICollection<EntityPropertyChange> PropertyChanges { get; protected set; } = new List<EntityPropertyChange>();

        protected EntityChange() { }

        public EntityChange(Guid id, Guid auditLogId, Guid? tenantId = null) : base(id)
        {
            AuditLogId = auditLogId;
            TenantId = tenantId;
        }
    }

    public class EntityPropertyChange : Entity<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }
        public virtual Guid EntityChangeId { get; set; }
        public virtual string? NewValue { get; set; }
        public virtual string? OriginalValue { get; set; }
        public virtual string PropertyName { get; set; } = null!;
        public virtual string PropertyTypeFullName { get; set; } = null!;

        protected EntityPropertyChange() { }

        public EntityPropertyChange(Guid id, Guid entityChangeId, Guid? tenantId = null) : base(id)
        {
            EntityChangeId = entityChangeId;
            TenantId = tenantId;
        }
    }
}
