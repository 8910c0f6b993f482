// Stand-in for the platform's client colour scale (thresholds and colours), built from a ColorScale entity or read from the settings file.
using FendaVia.Em2s;

namespace FendaVia.Influx.Client
{
    public class ClientColorScale
    {
        public ClientColorScale()
        {
        }

        public ClientColorScale(ColorScale colorScale)
            : this(colorScale, null)
        {
        }

        // With a quantity the thresholds are given in its display unit and Unit holds its symbol.
        public ClientColorScale(ColorScale colorScale, Quantity quantity)
        {
            this.Id = colorScale.Id;
            this.Name = colorScale.Name;
            this.Identifier = colorScale.ColorIdentifier;
            var values = (colorScale.Values ?? Enumerable.Empty<ColorScaleValue>()).ToArray();
            this.Values = values.Select(v => quantity == null ? v.Value : quantity.ConvertAndFormatToDisplayUnit(v.Value)?.Value ?? v.Value).ToArray();
            this.Colors = values.Select(v => v.Color?.ToHexadecimal()).ToArray();
            this.Unit = quantity?.DisplayConfiguration?.DisplayUnit?.Symbol ?? quantity?.Unit?.Symbol;
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Identifier { get; set; }

        public string Unit { get; set; }

        // Values[i] is drawn with Colors[i] ("#rrggbb").
        public double[] Values { get; set; }

        public string[] Colors { get; set; }
    }
}
