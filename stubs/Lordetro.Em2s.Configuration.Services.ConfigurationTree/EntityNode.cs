// Stand-in for the platform's configuration-tree node and its builder, plus the converter
// interfaces through which modules turn entities into nodes.
using FendaVia.Em2s;

namespace Lordetro.Em2s.Configuration.Services.ConfigurationTree
{
    public class EntityNode
    {
        internal EntityNode()
        {
        }

        public string TypeName { get; internal set; }

        public Guid Id { get; internal set; }

        public string Name { get; internal set; }

        public string FullName { get; internal set; }

        public LocalizableString DisplayName { get; internal set; }

        public string Description { get; internal set; }

        public bool LoadOnDemandChildren { get; internal set; }

        public IReadOnlyList<EntityNode> Children { get; internal set; } = Array.Empty<EntityNode>();

        public string IconCssClass { get; internal set; }

        public string CommandIdentifier { get; internal set; }

        public Guid? OwnerId { get; internal set; }

        public static EntityNodeBuilder Create()
        {
            return new EntityNodeBuilder();
        }

        internal EntityNode Copy()
        {
            return (EntityNode)MemberwiseClone();
        }
    }

    public class EntityNodeBuilder
    {
        private readonly EntityNode node = new EntityNode();

        internal EntityNodeBuilder()
        {
        }

        public EntityNodeBuilder WithTypeName(string typeName)
        {
            node.TypeName = typeName;
            return this;
        }

        public EntityNodeBuilder WithId(Guid id)
        {
            node.Id = id;
            return this;
        }

        public EntityNodeBuilder WithName(string name)
        {
            node.Name = name;
            return this;
        }

        public EntityNodeBuilder WithFullName(string fullName)
        {
            node.FullName = fullName;
            return this;
        }

        public EntityNodeBuilder WithDisplayName(LocalizableString displayName)
        {
            node.DisplayName = displayName;
            return this;
        }

        public EntityNodeBuilder WithDescription(string description)
        {
            node.Description = description;
            return this;
        }

        public EntityNodeBuilder WithLoadOnDemandChildren(bool loadOnDemandChildren)
        {
            node.LoadOnDemandChildren = loadOnDemandChildren;
            return this;
        }

        public EntityNodeBuilder WithChildren(IEnumerable<EntityNode> children)
        {
            node.Children = (children ?? Enumerable.Empty<EntityNode>()).ToArray();
            return this;
        }

        public EntityNodeBuilder WithIconCssClass(string iconCssClass)
        {
            node.IconCssClass = iconCssClass;
            return this;
        }

        public EntityNodeBuilder WithCommandIdentifier(string commandIdentifier)
        {
            node.CommandIdentifier = commandIdentifier;
            return this;
        }

        public EntityNodeBuilder WithOwnerId(Guid ownerId)
        {
            node.OwnerId = ownerId;
            return this;
        }

        // Each call gives a new node holding the values set so far.
        public EntityNode Build()
        {
            return node.Copy();
        }
    }

    public interface IEntityNodeConverter
    {
        EntityNodeBuilder ToEntityNode(IEntityBase entity, bool isReadOnly);
    }

    public interface IEntityNodeConverterBehavior
    {
        void OnConvertToEntityNode(IEntityBase entity, EntityNodeBuilder builder);
    }
}
