namespace FendaVia.Influx.WebApi.Views
{
    /// <summary>
    /// Simulations compared in one query, identified by integer ids.
    /// </summary>
    public class MultiScenarioQueryOptions
    {
        /// <summary>
        /// Gets the ids of the simulations to compare in multi scenario query.
        /// </summary>
        public int[] SimulationIds { get; set; }
    }
}
