// Stand-in for the platform's ECP report connector (only its name is used, to label rendering tasks).
namespace FendaVia.Em2s.Connectors.Ecp
{
    public static class EcpReport
    {
    }
}
