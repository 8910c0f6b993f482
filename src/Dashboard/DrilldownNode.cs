/*
 * Serializable node of a drill-down hierarchy, built from a hierarchy node view and an entity
 * type. It records the node's id, name and order, and the full names of the type and all its base
 * types. It also records a geographic extent taken from the entity's polygon bounds, or failing
 * that from its single location. Children has a public setter and is not filled here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using FendaVia.Em2s;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Spatial;
using FendaVia.Em2s.Hierarchies;

namespace FendaVia.Influx.WebApi.Dashboard
{
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class DrilldownNode
    {
        public DrilldownNode(Type entityType, HierarchyNodeView node)
        {
            Id = node.Id;
            Name = (String)node.Name;
            Order = node.Node.Order;
            Type type = entityType;
            // Names run from the most derived type up to System.Object. For example, a class
            // deriving directly from object yields its own full name, then System.Object.
            var typeNames = new List<String>();
            while (type != null)
            {
                typeNames.Add(type.FullName);
                type = type.BaseType;
            }
            EntityTypeNames = typeNames.ToArray();
            var area = node.Entity as IGeographicArea;
            if (area != null && area.Polygon != null && area.Polygon.ExteriorRing != null)
            {
                var ring = area.Polygon.ExteriorRing;
                // North and south are the ring's largest and smallest latitudes, and east and west
                // are its largest and smallest longitudes.
                var north = ring.Max(o => o.Latitude);
                var south = ring.Min(c => c.Latitude);
                var west = ring.Min(c => c.Longitude);
                var east = ring.Max(c => c.Longitude);
                Extent = new GeoBound(north, south, east, west);
            }
            else
            {
                var localizable = node.Entity as ILocalizableEntity;
                if (localizable != null && localizable.Location != null)
                {
                    var loc = localizable.Location;
                    // A single location gives a zero-size extent. If the entity has neither a
                    // polygon nor a location, Extent stays null.
                    Extent = new GeoBound(loc.Latitude, loc.Latitude, loc.Longitude, loc.Longitude);
                }
            }
        }

        [DataMember]
        public Guid Id { get; private set; }

        [DataMember]
        public String Name { get; private set; }

        /// <summary>
        /// Order has no DataMember attribute, so it is not serialized.
        /// </summary>
        public int Order { get; private set; }

        [DataMember]
        public DrilldownNode[] Children { get; set; }

        [DataMember]
        public String[] EntityTypeNames { get; private set; }

        [DataMember]
        public GeoBound Extent { get; private set; }
    }
}
