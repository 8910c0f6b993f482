using System.Collections.Generic;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// Samples read for one requested form column.
    /// </summary>
    public class DataSamplesWithColumnId<T>
    {
        public int ColumnId { get; set; }

        public IReadOnlyList<DataSample<T>> DataSamples { get; set; }
    }
}
