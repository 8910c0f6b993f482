// Stand-in for the platform's client map model: map settings, background layers, area outlines and entity pushpins.
using FendaVia.Em2s;
using FendaVia.Influx.Execution;
using Lordetro.Em2s.Configuration.Services;
using Newtonsoft.Json;

namespace FendaVia.Influx.Client
{
    public class MapBackgroundLayer
    {
        public string Name { get; set; }

        // e.g. "xyz" or "wms".
        public string Type { get; set; }

        // Tile or service URL template.
        public string Url { get; set; }

        public string Attribution { get; set; }
    }

    public class MapConfiguration
    {
        public MapBackgroundLayer[] BackgroundLayers { get; set; }

        // Mean position of the located entities, null when none has a location.
        public GeoPoint Center { get; set; }

        public static MapConfiguration CreateFromCurrent(IEntityStore entityStore)
        {
            var locations = (entityStore?.Entities ?? (IReadOnlyCollection<EntityBase>)Array.Empty<EntityBase>())
                .OfType<ILocalizableEntity>()
                .Select(e => e.Location)
                .Where(l => l != null)
                .ToList();

            return new MapConfiguration
            {
                BackgroundLayers = Array.Empty<MapBackgroundLayer>(),
                Center = locations.Count == 0
                    ? null
                    : new GeoPoint { Latitude = locations.Average(l => l.Latitude), Longitude = locations.Average(l => l.Longitude) }
            };
        }
    }

    // Outline of a geographic area; Coordinates are [longitude, latitude] pairs of its exterior ring, GeoJSON order.
    public class MapGeometry
    {
        public MapGeometry(IGeographicArea geographicArea)
        {
            this.EntityId = geographicArea.Id;
            this.Name = geographicArea.Name;
            this.EntityType = geographicArea.GetType().Name;
            this.Coordinates = (geographicArea.Polygon?.ExteriorRing ?? Array.Empty<GeoPoint>())
                .Where(p => p != null)
                .Select(p => new[] { p.Longitude, p.Latitude })
                .ToArray();
        }

        [JsonProperty]
        public Guid EntityId { get; private set; }

        [JsonProperty]
        public string Name { get; private set; }

        [JsonProperty]
        public string EntityType { get; private set; }

        [JsonProperty]
        public string Type { get; private set; } = "Polygon";

        [JsonProperty]
        public double[][] Coordinates { get; private set; }
    }

    public enum MapPushpinStatus
    {
        EventOk,
        EventWarning,
        EventCritical
    }

    public class MapPushpinPropertyValue
    {
        public string PropertyName { get; set; }

        public object Value { get; set; }
    }

    public class MapPushpin
    {
        public MapPushpin(InfluxEntity influxEntity)
        {
            this.EntityId = influxEntity.Id;
            this.Name = influxEntity.Name;
            this.EntityInfo = new ClientEntityInfo(influxEntity, influxEntity.GetType().FullName) { Type = influxEntity.GetType().Name };
            this.Location = (influxEntity as ILocalizableEntity)?.Location;
            this.Tags = Array.Empty<string>();
        }

        public MapPushpinStatus MapPushpinStatus { get; set; }

        public ClientEntityInfo EntityInfo { get; set; }

        public Guid EntityId { get; set; }

        public string Name { get; set; }

        public GeoPoint Location { get; set; }

        public string[] Tags { get; set; }

        public MapPushpinPropertyValue FilterPropertyValue { get; set; }
    }

    public class VisualState
    {
        public string Color { get; set; }

        public int ColorPriority { get; set; }
    }

    public class MapColoredPushpin : MapPushpin
    {
        private const string DefaultColor = "#808080";

        public MapColoredPushpin(InfluxEntity e)
            : base(e)
        {
            this.VisualState = new VisualState { Color = DefaultColor, ColorPriority = 0 };
        }

        public ClientFormattedDoubleValue Value { get; set; }

        public VisualState VisualState { get; set; }
    }
}
