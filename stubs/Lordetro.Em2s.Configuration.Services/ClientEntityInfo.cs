// Stand-in for the platform's client description of an entity: its id, name and data-contract type name.
using FendaVia.Em2s;

namespace Lordetro.Em2s.Configuration.Services
{
    public class ClientEntityInfo
    {
        public ClientEntityInfo(IEntityBase entity, string dataContractFullName)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            Id = entity.Id;
            Name = entity.Name;
            Type = dataContractFullName;
        }

        public Guid Id { get; private set; }

        public string Name { get; private set; }

        public string Type { get; set; }
    }
}
