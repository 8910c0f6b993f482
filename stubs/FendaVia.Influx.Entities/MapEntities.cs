// Stand-in for the platform's localizable measuring entities (rain gauges, stations) and the
// catchment collection; plain data classes filled from the entities file.
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Entities
{
    public class RainGauge : InfluxEntity, ILocalizableEntity, IThresholdColorScalable
    {
        public GeoPoint Location { get; set; }

        // The raw rain measured by the gauge.
        public ScalarTimeSeries RawRainTimeSeries { get; set; }

        // Threshold colourings of the gauge's series, for the colour-scaled map pins.
        public List<TimeSeriesThresholdColorScaleDefinition> ThresholdColorScaleDefinitions { get; set; } = new List<TimeSeriesThresholdColorScaleDefinition>();

        // The definition is found by the series' property name on this entity or by the series' name.
        public TimeSeriesThresholdColorScaleDefinition GetTimeSeriesThresholdColorScaleDefinition(string timeSeriesName)
        {
            if (string.IsNullOrEmpty(timeSeriesName) || ThresholdColorScaleDefinitions == null)
            {
                return null;
            }

            var propertySeries = GetScalarTimeSeriesByPropertyName(timeSeriesName);
            return ThresholdColorScaleDefinitions.FirstOrDefault(d => d?.TimeSeries != null
                && ((propertySeries != null && ReferenceEquals(d.TimeSeries, propertySeries)) || d.TimeSeries.Name == timeSeriesName));
        }
    }

    public class RainGaugeWithIndex : RainGauge
    {
    }

    public class RainGaugeWithoutIndex : RainGauge
    {
    }

    public class Station : InfluxEntity, ILocalizableEntity
    {
        public GeoPoint Location { get; set; }
    }

    // Its geographic areas are its direct children in the store.
    public class ModellingCatchmentCollection : InfluxEntity
    {
    }
}
