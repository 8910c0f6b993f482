/*
 * Pairs a series style name with the chart colour and series type it stands for.
 */
using System.Runtime.Serialization;

using FendaVia.Influx.Client;

namespace FendaVia.Influx.WebApi
{
    public class ChartSeriesStyleConfiguration
    {

        [DataMember]
        public string? Name { get; set; }

        [DataMember]
        public ChartSerieStyle? Style { get; set; }
    }
}
