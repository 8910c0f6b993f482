using System.Linq;
using System.Runtime.Serialization;

using FendaVia.Em2s;

namespace FendaVia.Influx.WebApi
{
    /// <summary>
    /// Client copy of a color scale with colors flattened to hex strings.
    /// </summary>
    public class ColorScaleConfiguration
    {
        public ColorScaleConfiguration(ColorScale colorScale)
        {
            Identifier = colorScale.ColorIdentifier;
            Name = colorScale.Name;
            // Preserves the source order, which the equal-value bound rule below relies on.
            Values = colorScale.Values
                .Select(c => new ColorScaleConfigurationItem(c))
                .ToArray();
        }

        [DataMember]
        public string Identifier { get; set; } = null!;

        [DataMember]
        public string Name { get; set; } = null!;

        /// <summary>
        /// If a value is exactly the same that the previous in the list, it means it is an exclusive lower bound. If not, it is an inclusive lower bound.
        /// </summary>
        [DataMember]
        public ColorScaleConfigurationItem[] Values { get; set; } = null!;
    }

}
