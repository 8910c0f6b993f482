// Stand-in for the platform's data query enums: how samples are aggregated over a period and which kind of samples
// (observed, best of observed and forecast, last forecast) a query reads.
namespace FendaVia.Influx
{
    public enum AggregationFunction
    {
        None,
        Last,
        Sum,
        Min,
        Max,
        Average,
        Avg = Average,
    }

    public enum DataSamplesTypes
    {
        Observed = 0,
        Best = 1,
        LastForecast = 2,
        Enumerating = 3,
    }
}
