using System.Collections.Generic;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// Samples to save for one series: observed ones and one forecast; either may be null.
    /// </summary>
    public class TimeSeriesObservedAndForecastDataSamples<T>
    {
        public TimeSeriesBase<T> TimeSeries { get; set; }

        public IReadOnlyList<DataSample<T>>? ObservedDataSamples { get; set; }

        public ForecastDataSamples<T>? ForecastDataSamples { get; set; }
    }
}
