/*
 * Holds the chart series styles sent to the client, each keyed by a style name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi
{
    public class ChartConfiguration
    {

        [DataMember]
        public ChartSeriesStyleConfiguration[]? SeriesStyles { get; set; }


        /// <summary>
        /// Create configuration with default values
        /// </summary>
        /// <returns></returns>
        public static ChartConfiguration CreateFromCurrent()
        {
            // In the defaults, Boolean and Fault series are drawn as steps in green and red, and
            // Flow series are drawn as a purple line.
            var styles = new List<ChartSeriesStyleConfiguration>
            {
                new ChartSeriesStyleConfiguration
                {
                    Name = "Boolean",
                    Style = new FendaVia.Influx.Client.ChartSerieStyle { Color = "Green", SeriesType = FendaVia.Influx.Client.ChartSerieType.Step }
                },
                new ChartSeriesStyleConfiguration
                {
                    Name = "Fault",
                    Style = new FendaVia.Influx.Client.ChartSerieStyle { Color = "Red", SeriesType = FendaVia.Influx.Client.ChartSerieType.Step }
                },
                new ChartSeriesStyleConfiguration
                {
                    Name = "Flow",
                    Style = new FendaVia.Influx.Client.ChartSerieStyle { Color = "Purple", SeriesType = FendaVia.Influx.Client.ChartSerieType.Line }
                },
            };

            // SeriesStyles is null on a new instance, so it is filled here from the list.
            var result = new ChartConfiguration();
            result.SeriesStyles = styles.ToArray();
            return result;
        }
    }
}
