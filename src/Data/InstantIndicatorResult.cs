/*
 * Pairs an indicator name and its visual name with one named double value. The constructor sets
 * all three, and the properties stay settable.
 */
using System.Diagnostics.CodeAnalysis;
using FendaVia.Influx.Client;

namespace FendaVia.Influx.WebApi.Data
{
    [ExcludeFromCodeCoverage]
    public class InstantIndicatorResult
    {
        public string IndicatorName { get; set; }
        public string VisualName { get; set; }
        public ClientDoubleNamedValue Value { get; set; }

        public InstantIndicatorResult(string indicatorName, string visualName, ClientDoubleNamedValue value)
        {
            IndicatorName = indicatorName;
            VisualName = visualName;
            Value = value;
        }
    }
}
