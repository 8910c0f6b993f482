// Stand-in for the platform's client descriptions of entities and hierarchy nodes.
using FendaVia.Em2s;
using Newtonsoft.Json;

namespace FendaVia.Influx.Client
{
    public class ClientEntity
    {
        public ClientEntity(IEntityBase entity)
        {
            this.Id = entity.Id;
            this.Name = entity.Name;
            this.Description = entity.Description;
            this.Mnemonic = entity.Mnemonic;
            this.Type = entity.GetType().Name;
        }

        [JsonProperty]
        public Guid Id { get; private set; }

        [JsonProperty]
        public string Name { get; private set; }

        [JsonProperty]
        public string Description { get; private set; }

        [JsonProperty]
        public string Mnemonic { get; private set; }

        [JsonProperty]
        public string Type { get; private set; }
    }

    public class ClientHierarchyNode
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public int Order { get; set; }

        public bool HasChildren { get; set; }

        public Guid? EntityId { get; set; }

        public string EntityType { get; set; }
    }
}
