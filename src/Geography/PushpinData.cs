namespace FendaVia.Influx.WebApi.Geography
{
    using System.Collections.Generic;

    using FendaVia.Em2s.TimeSeries;
    using FendaVia.Influx.Client;

    /// <summary>
    /// Usefull object to map pushpins with timeseries
    /// </summary>
    internal class PushpinData
    {
        /// <summary>
        /// Pairs one map pushpin with its scalar time series and the color conditions that apply to
        /// it.
        /// </summary>
        public ScalarTimeSeries ScalarTimeSeries { get; set; }
        public MapColoredPushpin Pushpin { get; set; }
        public IList<ColorConditions> ColorConditions { get; set; }
    }
}
