// Stand-in for the platform's Influx permissions: each permission is known by its name, which is the name
// the current user's settings list and the name [Grant("...")] uses.
using Lordetro.Em2s.Application.Authorization;

namespace FendaVia.Influx.Security
{
    public static class InfluxHierarchicalPermissions
    {
        public static Permission Alarms { get; } = new Permission(nameof(Alarms));

        public static Permission AlarmsManager { get; } = new Permission(nameof(AlarmsManager));

        public static Permission ScenarioViewer { get; } = new Permission(nameof(ScenarioViewer));

        public static Permission SynopticManager { get; } = new Permission(nameof(SynopticManager));

        public static Permission FluxDiagramManager { get; } = new Permission(nameof(FluxDiagramManager));

        public static Permission OperatorScenarioManager { get; } = new Permission(nameof(OperatorScenarioManager));

        public static Permission EventsViewer { get; } = new Permission(nameof(EventsViewer));

        public static Permission EventsManagerPermission { get; } = new Permission(nameof(EventsManagerPermission));
    }
}
