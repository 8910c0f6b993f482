// Stand-in for the platform's marker of data connector entities (listed by the system view), and one connector
// entity that carries it (the platform's own connector kinds are not rebuilt).
using FendaVia.Em2s;

namespace FendaVia.Influx.DataServices
{
    public interface IInfluxConnector
    {
    }

    public class InfluxDataConnector : EntityBase, IInfluxConnector
    {
    }
}
