// Stand-in for the platform's marker of data connector entities (listed by the system view).
namespace FendaVia.Influx.DataServices
{
    public interface IInfluxConnector
    {
    }
}
