// Stand-in for the platform's data query enums: how samples are aggregated over a period and which kind of samples
// (observed, best of observed and forecast, last forecast) a query reads.
namespace FendaVia.Influx
{
    // Numbers as GeographyService's messages give them to clients: 0 None, 1 Sum, 2 Min, 3 Max, 4 Avg.
    public enum AggregationFunction
    {
        None = 0,
        Sum = 1,
        Min = 2,
        Max = 3,
        Average = 4,
        Avg = Average,
        Last = 5,
    }

    public enum DataSamplesTypes
    {
        Observed = 0,
        Best = 1,
        LastForecast = 2,
        Enumerating = 3,
    }
}
