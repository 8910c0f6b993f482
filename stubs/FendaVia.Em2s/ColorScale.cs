// Stand-in for the platform's colour scale entity (ordered value/colour stops) and its lookup with a rainbow default.
using System.Drawing;
using FendaVia.Influx.Entities;
using Newtonsoft.Json;

namespace FendaVia.Em2s
{
    public class ColorScale : EntityBase
    {
        public ColorScale()
        {
            Values = new List<ColorScaleValue>();
        }

        internal ColorScale(string name, string colorIdentifier, IEnumerable<ColorScaleValue> values)
        {
            Name = name;
            ColorIdentifier = colorIdentifier;
            Values = values.ToList();
        }

        [JsonProperty]
        public string ColorIdentifier { get; private set; }

        [JsonProperty]
        public IEnumerable<ColorScaleValue> Values { get; private set; }
    }

    public class ColorScaleValue
    {
        public ColorScaleValue()
        {
        }

        internal ColorScaleValue(double value, Color color)
        {
            Value = value;
            Color = new ColorValue { Color = color };
        }

        [JsonProperty]
        public double Value { get; private set; }

        [JsonProperty]
        public ColorValue Color { get; private set; }
    }

    public static class ColorScaleExtensions
    {
        internal const string RainbowName = "Rainbow";

        // The stored colour scale with that name, else a built-in rainbow over [0, 1] (never null).
        public static ColorScale GetColorScaleOrRainbow(this IEnumerable<EntityBase> entities, string name)
        {
            return entities?.OfType<ColorScale>().FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal))
                ?? CreateRainbow();
        }

        private static ColorScale CreateRainbow()
        {
            return new ColorScale(RainbowName, RainbowName, new[]
            {
                new ColorScaleValue(0d, Color.FromArgb(0, 0, 255)),
                new ColorScaleValue(0.25d, Color.FromArgb(0, 255, 255)),
                new ColorScaleValue(0.5d, Color.FromArgb(0, 255, 0)),
                new ColorScaleValue(0.75d, Color.FromArgb(255, 255, 0)),
                new ColorScaleValue(1d, Color.FromArgb(255, 0, 0)),
            });
        }
    }
}
