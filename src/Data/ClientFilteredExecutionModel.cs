using System;

namespace FendaVia.Influx.WebApi.Data
{
    /// <summary>
    /// One row of the model execution grid; the icon and export status mark executions in error.
    /// </summary>
    public class ClientFilteredExecutionModel
    {
        public long Id { get; set; }

        public Guid ModelId { get; set; }

        public string ModelName { get; set; }

        public string Name { get; set; }

        public string Scenario { get; set; }

        public bool Forecast { get; set; }

        public DateTime? ForecastTime { get; set; }

        public bool Hindcast { get; set; }

        public DateTime? SystemStartTime { get; set; }

        public DateTime? SystemEndTime { get; set; }

        public string StatusForExport { get; set; }

        public string IconColor { get; set; }

        public string IconClass { get; set; }
    }
}
