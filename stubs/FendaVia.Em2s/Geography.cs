// Stand-in for the platform's geographic entity contracts and geometry values (points, polygons).
namespace FendaVia.Em2s
{
    public class GeoPoint
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }

    public class GeoPolygon
    {
        public GeoPoint[] ExteriorRing { get; set; }
    }

    public interface ILocalizableEntity
    {
        GeoPoint Location { get; }
    }

    public interface IGeographicArea : IEntityBase
    {
        GeoPolygon Polygon { get; }
    }
}
