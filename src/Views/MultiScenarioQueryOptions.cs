namespace FendaVia.Influx.WebApi.Views
{
    /// <summary>
    /// Simulations compared in one query, identified by integer ids.
    /// </summary>
    public class MultiScenarioQueryOptions
    {
        //
        // Résumé :
        //     Gets the ids the simulations to compare in multi scenario query.
        public int[] SimulationIds { get; set; }
    }
}
