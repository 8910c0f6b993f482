// Stand-in for the platform's application configuration: the application-wide settings the host gives
// (identity server), the instance options (bound by the host through IOptions) and the GUI settings singleton
// entity (from the entities file).
using FendaVia.Em2s;
using Newtonsoft.Json;

namespace FendaVia.Influx.ApplicationConfiguration
{
    // Set by the host from its settings (init-only, so configuration binding can fill it).
    public class InfluxApplicationConfiguration
    {
        public IdentityServerConfiguration IdentityServer { get; init; } = new IdentityServerConfiguration();
    }

    public class IdentityServerConfiguration
    {
        public string Authority { get; init; }

        public string Audience { get; init; }

        public bool RequireHttpsMetadata { get; init; }
    }

    public class InfluxApplicationInstanceConfiguration
    {
        public bool EnableChartWindow { get; set; }
    }

    // The GUI settings singleton. Its values come from the entities file; an instance created with no file entry
    // keeps these defaults.
    public class GuiSettings : EntityBase
    {
        [JsonProperty]
        public TimeSpan TimeSliderHugeChange { get; private set; } = TimeSpan.FromDays(7);

        [JsonProperty]
        public TimeSpan TimeSliderLargeChange { get; private set; } = TimeSpan.FromDays(1);

        [JsonProperty]
        public TimeSpan TimeSliderSmallChange { get; private set; } = TimeSpan.FromHours(1);

        [JsonProperty]
        public TimeSpan NavigationFutureMaximumOffset { get; private set; } = TimeSpan.FromDays(2);

        [JsonProperty]
        public bool DisplayAsClosingPercentage { get; private set; }

        [JsonProperty]
        public bool DisplayPositionDataOnValveScheme { get; private set; }

        [JsonProperty]
        public bool DisplayCurrentValueInLegend { get; private set; }

        // A color scale entity (its id in the entities file); null when none is set.
        [JsonProperty]
        public ColorScale OperatingModeColorScale { get; private set; }
    }
}
