/*
 * Bundles what the client receives at startup: the application and execution configuration, user
 * info and preferences, activated modules, simulations selected for multi-display, and quantity
 * formats. Only QuantityFormats has a non-null default, an empty array.
 */
using System.Runtime.Serialization;

using FendaVia.Influx.Simulation;
using FendaVia.Influx.Users;

namespace FendaVia.Influx.WebApi
{
    public class ApplicationStartInfo
    {
        [DataMember]
        public ApplicationConfiguration? ApplicationConfiguration { get; set; }

        [DataMember]
        public ApplicationExecutionConfiguration? ExecutionConfiguration { get; set; }

        [DataMember]
        public UserInfo? UserInfo { get; set; }

        [DataMember]
        public IUserPreferences? UserPreferences { get; set; }

        [DataMember]
        public string[]? ActivatedModules { get; set; }

        [DataMember]
        public SimulationInfo[]? SelectedSimulationsForMultiDisplay { get; set; }

        [DataMember]
        public QuantityFormat[] QuantityFormats { get; set; } = [];
    }
}
