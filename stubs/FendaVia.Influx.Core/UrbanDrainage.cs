// Stand-in for the platform's urban-drainage marker (its name groups the API in the explorer).
namespace FendaVia.Influx.Core
{
    public static class UrbanDrainage
    {
    }
}
