// Stand-in for the platform's client chart description (series to plot, time-range annotations, series styles).
using Newtonsoft.Json;

namespace FendaVia.Influx.Client
{
    public class Chart
    {
        // The series the chart plots.
        public IList<Guid> TimeSeriesIds { get; } = new List<Guid>();

        public IList<ChartVerticalRangeAnnotation> VerticalAnnotations { get; } = new List<ChartVerticalRangeAnnotation>();
    }

    public class ChartVerticalRangeAnnotation
    {
        public ChartVerticalRangeAnnotation(DateTime start, DateTime end)
        {
            this.Start = start;
            this.End = end;
        }

        [JsonProperty]
        public DateTime Start { get; private set; }

        [JsonProperty]
        public DateTime End { get; private set; }
    }

    public enum ChartSerieType
    {
        Line,
        Step
    }

    public class ChartSerieStyle
    {
        public string Color { get; set; }

        public ChartSerieType SeriesType { get; set; }
    }
}
