// Stand-in for the platform's external WMS layer entity (an entity of the entities file: a map layer served by
// another WMS server, given by its URL and layer names).
namespace FendaVia.Influx.WFSService
{
    public class ExternalWmsLayer : InfluxEntity
    {
        public string Url { get; set; }

        public string Layers { get; set; }
    }
}
