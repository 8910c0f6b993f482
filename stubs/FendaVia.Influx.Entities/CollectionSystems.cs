// Stand-in for the platform's urban-drainage area entities (rain areas, collection systems) and the
// steady-flow settings attached to them; plain data classes filled from the entities file.
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Entities
{
    public class RainArea : InfluxEntity, IGeographicArea
    {
        // Outline of the area (null when the area has none).
        public GeoPolygon Polygon { get; set; }

        // The raw rain measured over the area.
        public ScalarTimeSeries RawRainTimeSeries { get; set; }

        // Attached properties (read through InfluxEntityExtensions.GetAttachedProperty<T>).
        public RainSetting RainSetting { get; set; }

        public SteadyFlowAreaProperties SteadyFlowAreaProperties { get; set; }
    }

    public abstract class CollectionSystemBase : RainArea
    {
        public double? NetworkLength { get; set; }

        public double? Surface { get; set; }

        public double TheoreticalRejectionPerCapita { get; set; }

        public double? EquivalentInhabitants { get; set; }
    }

    public class CollectionSewageSystem : CollectionSystemBase
    {
    }

    public class CollectionSystem : CollectionSystemBase
    {
    }

    public class RainSetting
    {
        // Time after the end of a rain event during which the network still reacts to it.
        public TimeSpan SettleTime { get; set; }
    }

    public class SteadyFlowAreaProperties
    {
        public bool Enable { get; set; }

        public double? ImperviousSurface { get; set; }

        public IList<SteadyFlowDiagnosticModel> SteadyFlowDiagModelAdd { get; set; } = new List<SteadyFlowDiagnosticModel>();

        public IList<SteadyFlowDiagnosticModel> SteadyFlowDiagModelSub { get; set; } = new List<SteadyFlowDiagnosticModel>();
    }

    public class SteadyFlowDiagnosticModel
    {
        public string Name { get; set; }

        public ScalarTimeSeries SteadyVolumeTimeSeries { get; set; }

        public ScalarTimeSeries RainVolumeTimeSeries { get; set; }

        public ScalarTimeSeries WasteWaterVolumeTimeSeries { get; set; }

        public ScalarTimeSeries HourlyRainOverVolumeTimeSeries { get; set; }
    }

    public class SteadyFlowDiagnosticSettings : EntityBase
    {
        // Colour scale of the valid-days display; null lets the caller fall back to a named scale.
        public ColorScale ColorScale { get; set; }
    }
}
