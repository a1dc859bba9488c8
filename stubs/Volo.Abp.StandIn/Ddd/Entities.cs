/*
 * Stand-in for Volo.Abp.Ddd.Domain (entities): the entity, aggregate-root and auditing base classes,
 * concurrency stamps and the not-found exception, with the members the project calls.
 */
using System.Collections.ObjectModel;
using Volo.Abp.Auditing;
using Volo.Abp.Data;

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity
    {
        object?[] GetKeys();
    }

    public interface IEntity<TKey> : IEntity
    {
        TKey Id { get; }
    }

    public interface IAggregateRoot : IEntity { }

    public interface IAggregateRoot<TKey> : IAggregateRoot, IEntity<TKey> { }

    public interface IHasConcurrencyStamp
    {
        string ConcurrencyStamp { get; set; }
    }

    public interface IHasEntityVersion
    {
        int EntityVersion { get; }
    }

    [Serializable]
    public abstract class Entity : IEntity
    {
        public abstract object?[] GetKeys();

        public override string ToString() => $"[ENTITY: {GetType().Name}] Keys = {string.Join(", ", GetKeys())}";
    }

    [Serializable]
    public abstract class Entity<TKey> : Entity, IEntity<TKey>
    {
        public virtual TKey Id { get; protected set; } = default!;

        protected Entity() { }

        protected Entity(TKey id)
        {
            Id = id;
        }

        public override object?[] GetKeys() => [Id];

        public override string ToString() => $"[ENTITY: {GetType().Name}] Id = {Id}";
    }

    [Serializable]
    public abstract class BasicAggregateRoot : Entity, IAggregateRoot { }

    [Serializable]
    public abstract class BasicAggregateRoot<TKey> : Entity<TKey>, IAggregateRoot<TKey>
    {
        protected BasicAggregateRoot() { }
        protected BasicAggregateRoot(TKey id) : base(id) { }
    }

    [Serializable]
    public abstract class AggregateRoot : BasicAggregateRoot, IHasExtraProperties, IHasConcurrencyStamp
    {
        /// <summary>
        /// ExtraProperties starts empty. ABP's aggregate root also fills in the default values of
        /// configured extra properties when it is constructed, which this stub does not.
        /// </summary>
        public virtual ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();
        public virtual string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString("N");
    }

    [Serializable]
    public abstract class AggregateRoot<TKey> : BasicAggregateRoot<TKey>, IHasExtraProperties, IHasConcurrencyStamp
    {
        /// <summary>
        /// As on the non-generic root, this starts empty, without the configured extra-property
        /// defaults that ABP's constructor fills in.
        /// </summary>
        public virtual ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();
        public virtual string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString("N");

        protected AggregateRoot() { }
        protected AggregateRoot(TKey id) : base(id) { }
    }

    public class EntityNotFoundException : AbpException
    {
        public Type? EntityType { get; set; }
        public object? Id { get; set; }

        public EntityNotFoundException() { }

        public EntityNotFoundException(Type entityType, object? id = null, Exception? innerException = null)
            : base(id == null
                ? $"There is no such an entity given id. Entity type: {entityType.FullName}"
                : $"There is no such an entity. Entity type: {entityType.FullName}, id: {id}", innerException)
        {
            EntityType = entityType;
            Id = id;
        }

        public EntityNotFoundException(string message, Exception? innerException = null) : base(message, innerException) { }
    }

    public static class EntityHelper
    {
        public static bool IsEntity(Type type) => typeof(IEntity).IsAssignableFrom(type);

        public static bool HasDefaultId<TKey>(IEntity<TKey> entity)
            => EqualityComparer<TKey>.Default.Equals(entity.Id, default!) ||
               (entity.Id is int i && i <= 0) || (entity.Id is long l && l <= 0);

        public static void TrySetId<TKey>(IEntity<TKey> entity, Func<TKey> idFactory)
        {
            var property = entity.GetType().GetProperty(nameof(IEntity<TKey>.Id));
            property?.SetValue(entity, idFactory());
        }
    }
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    [Serializable]
    public abstract class CreationAuditedEntity<TKey> : Entity<TKey>, ICreationAuditedObject
    {
        public virtual DateTime CreationTime { get; set; }
        public virtual Guid? CreatorId { get; set; }
        protected CreationAuditedEntity() { }
        protected CreationAuditedEntity(TKey id) : base(id) { }
    }

    [Serializable]
    public abstract class CreationAuditedAggregateRoot<TKey> : AggregateRoot<TKey>, ICreationAuditedObject
    {
        public virtual DateTime CreationTime { get; set; }
        public virtual Guid? CreatorId { get; set; }
        protected CreationAuditedAggregateRoot() { }
        protected CreationAuditedAggregateRoot(TKey id) : base(id) { }
    }

    [Serializable]
    public abstract class AuditedEntity<TKey> : CreationAuditedEntity<TKey>, IAuditedObject
    {
        public virtual DateTime? LastModificationTime { get; set; }
        public virtual Guid? LastModifierId { get; set; }
        protected AuditedEntity() { }
        protected AuditedEntity(TKey id) : base(id) { }
    }

    [Serializable]
    public abstract class AuditedAggregateRoot<TKey> : CreationAuditedAggregateRoot<TKey>, IAuditedObject
    {
        public virtual DateTime? LastModificationTime { get; set; }
        public virtual Guid? LastModifierId { get; set; }
        protected AuditedAggregateRoot() { }
        protected AuditedAggregateRoot(TKey id) : base(id) { }
    }

    [Serializable]
    public abstract class FullAuditedEntity<TKey> : AuditedEntity<TKey>, IFullAuditedObject
    {
        public virtual bool IsDeleted { get; set; }
        public virtual Guid? DeleterId { get; set; }
        public virtual DateTime? DeletionTime { get; set; }
        protected FullAuditedEntity() { }
        protected FullAuditedEntity(TKey id) : base(id) { }
    }

    [Serializable]
    public abstract class FullAuditedAggregateRoot<TKey> : AuditedAggregateRoot<TKey>, IFullAuditedObject
    {
        public virtual bool IsDeleted { get; set; }
        public virtual Guid? DeleterId { get; set; }
        public virtual DateTime? DeletionTime { get; set; }
        protected FullAuditedAggregateRoot() { }
        protected FullAuditedAggregateRoot(TKey id) : base(id) { }
    }
}

namespace Volo.Abp.Auditing
{
    public interface IHasCreationTime { DateTime CreationTime { get; } }
    public interface IMayHaveCreator { Guid? CreatorId { get; } }
    public interface ICreationAuditedObject : IHasCreationTime, IMayHaveCreator { }
    public interface IHasModificationTime { DateTime? LastModificationTime { get; } }
    public interface IModificationAuditedObject : IHasModificationTime { Guid? LastModifierId { get; } }
    public interface IAuditedObject : ICreationAuditedObject, IModificationAuditedObject { }
    public interface IHasDeletionTime : ISoftDelete { DateTime? DeletionTime { get; } }
    public interface IDeletionAuditedObject : IHasDeletionTime { Guid? DeleterId { get; } }
    public interface IFullAuditedObject : IAuditedObject, IDeletionAuditedObject { }

    public enum EntityChangeType : byte
    {
        Created = 0,
        Updated = 1,
        Deleted = 2
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
    public class DisableAuditingAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
    public class AuditedAttribute : Attribute { }
}
