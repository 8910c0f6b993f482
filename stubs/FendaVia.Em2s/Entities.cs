// Stand-in for the platform's entity model base: IEntityBase, EntityBase, Entity and entity references.
// Entities are plain objects filled from the entities file (Newtonsoft) or by code.
using System.Runtime.Serialization;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s
{
    public interface IEntityBase
    {
        Guid Id { get; set; }

        IEntityBase Parent { get; }

        string Name { get; }

        string Description { get; }

        string Mnemonic { get; }
    }

    public abstract class EntityBase : IEntityBase
    {
        protected EntityBase()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }

        public IEntityBase Parent { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Mnemonic { get; set; }

        // An entity must have a name.
        public virtual ObjectValidationResult Validate(IConfigurationApplication application)
        {
            var errors = new List<ObjectValidationError>();
            if (string.IsNullOrWhiteSpace(Name))
            {
                errors.Add(new ObjectValidationError { Type = ObjectValidationErrorType.Error, Message = $"The {GetType().Name} {Id} has no name." });
            }

            return new ObjectValidationResult { Errors = errors };
        }

        public override string ToString()
        {
            return Name ?? GetType().Name;
        }
    }

    public abstract class Entity : EntityBase
    {
        public Guid VersionId { get; set; }

        public object AttachedProperties { get; set; }

        public object AttachedSettings { get; set; }
    }

    public interface IEntityReference
    {
        IEntityBase Instance { get; }

        bool IsEmbedded { get; }
    }

    [DataContract]
    public class EntityReference<T> : IEntityReference
    {
        [DataMember]
        public T Instance { get; set; }

        IEntityBase IEntityReference.Instance => (object)Instance as IEntityBase;

        [DataMember]
        public bool IsEmbedded { get; private set; }
    }

    public interface IAssetSynchronizationEntity
    {
        bool RequiresInput { get; }
    }
}
