using System;

namespace FendaVia.Influx.WebApi.Data
{
    /// <summary>
    /// A series fed by a connector, as listed in the system view.
    /// </summary>
    public class SystemViewConnectorSource
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string FullName { get; set; }
    }
}
