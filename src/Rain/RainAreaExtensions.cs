using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.WebApi.Rain
{
    /// <summary>
    /// Rain series of rain areas.
    /// </summary>
    public static class RainAreaExtensions
    {
        /// <summary>
        /// Name of the rain area property that holds the raw (uncorrected) rain series.
        /// </summary>
        public const string RawRainPropertyName = "RawRainTimeSeries";

        /// <summary>
        /// Returns the raw rain series of the area, or null when it has none.
        /// </summary>
        public static ScalarTimeSeries GetRawRainTimeSeries(this RainArea rainArea)
        {
            return rainArea.GetScalarTimeSeriesByPropertyName(RawRainPropertyName);
        }
    }
}
