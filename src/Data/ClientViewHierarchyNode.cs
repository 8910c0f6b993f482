using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using FendaVia.Em2s;
using FendaVia.Influx.Hierarchies;
using FendaVia.Em2s.Hierarchies;

namespace FendaVia.Influx.WebApi.Data
{
    [DataContract(Namespace = "http://schemas.vendor.example/influx/web/1.0.0")]
    public class ClientViewHierarchyNode
    {
        /// <summary>
        /// viewName is not used by this constructor.
        /// </summary>
        public ClientViewHierarchyNode(string viewName, HierarchyNodeView node)
        {
            Id = node.Id;
            Name = (string)node.Name;
            // Expandable reflects only whether the node has children; Children stays null until it
            // is set separately.
            Expandable = node.HasChildren;

            // Starts as a group node; it is raised to 1 only when the node wraps an entity.
            NodeType = 0; // node no pointer to any asset

            // Only entity nodes get an asset reference; for group nodes Entity, AssetReferenceId
            // and AssetReferenceType stay null.
            if (node.Node is EntityHierarchyNode hierarchyNode)
            {
                Entity = hierarchyNode.Entity;
                NodeType = 1;  // node == type of asset (eg a sewer, WWTP, a station, a pumping station
                // The Guid is sent as a string.
                AssetReferenceId = hierarchyNode.Entity.Id.ToString();
                AssetReferenceType = hierarchyNode.Entity.GetType().Name;
            }
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string AssetReferenceId { get; set; }

        [DataMember]
        public string AssetReferenceType { get; set; }

        /// <summary>Gets or sets the list of child nodes.</summary>
        [DataMember]
        public ClientViewHierarchyNode[] Children { get; set; }

        /// <summary>Gets or sets a value indicating whether this instance is expandable.</summary>
        [DataMember]
        public bool Expandable { get; set; }

        /// <summary>Gets or sets a value indicating whether this instance is expanded.</summary>
        [DataMember]
        public bool Expanded { get; set; }

        [DataMember]
        public int TotalAlarms { get; set; }

        [DataMember]
        public int NodeType { get; set; } // 0 = group node 1 = node with asset

        [DataMember]
        public bool HasGeographicChildren { get; set; } // mark node that has children with geographic info

        /// <summary>
        /// Has no DataMember, so it stays on the server side and is not sent to the client.
        /// </summary>
        public IEntityBase Entity { get; private set; }
    }
}
