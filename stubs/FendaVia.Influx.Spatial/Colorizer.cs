// Stand-in for the platform's raster colouring: value ranges (extrema), the colour interpolation of a colour
// scale over a range, and the legend scale sent to the client.
using System.Drawing;
using FendaVia.Em2s;

namespace FendaVia.Influx.Spatial
{
    public class NumericalExtrema
    {
        private NumericalExtrema(double? min, double? max)
        {
            Minimum = min;
            Maximum = max;
        }

        internal double? Minimum { get; }

        internal double? Maximum { get; }

        public static NumericalExtrema Create(double? min, double? max)
        {
            if (min.HasValue && max.HasValue && min.Value > max.Value)
            {
                return new NumericalExtrema(max, min);
            }

            return new NumericalExtrema(min, max);
        }

        // The bounds converted to the quantity's display unit (unchanged without a quantity).
        public NumericalExtrema ScaleToDisplayUnit(Quantity quantity)
        {
            if (quantity == null)
            {
                return this;
            }

            double? Convert(double? value) => value.HasValue ? quantity.ConvertAndFormatToDisplayUnit(value)?.Value ?? value : null;
            return Create(Convert(Minimum), Convert(Maximum));
        }
    }

    // The legend of a coloured map: the range, how colours change over it, and the colour stops (value, "#rrggbb").
    public class RasterImageScale
    {
        internal RasterImageScale(double? minimum, double? maximum, bool discrete, bool logarithmic, double[] values, string[] colors)
        {
            Minimum = minimum;
            Maximum = maximum;
            IsDiscrete = discrete;
            IsLogarithmic = logarithmic;
            Values = values;
            Colors = colors;
        }

        public double? Minimum { get; }

        public double? Maximum { get; }

        public bool IsDiscrete { get; }

        public bool IsLogarithmic { get; }

        public double[] Values { get; }

        public string[] Colors { get; }
    }

    public class ColorizerInterpoler
    {
        private readonly bool discrete;
        private readonly bool log;
        private readonly (double Value, Color Color)[] stops;
        private readonly NumericalExtrema extrema;

        private ColorizerInterpoler(bool discrete, bool log, (double, Color)[] stops, NumericalExtrema extrema)
        {
            this.discrete = discrete;
            this.log = log;
            this.stops = stops;
            this.extrema = extrema;
        }

        // The third flag's meaning is not known from the module (it always passes false); it is not used.
        public static ColorizerInterpoler Create(bool discrete, bool log, bool x, ColorScale colorScale)
        {
            var stops = (colorScale?.Values ?? Enumerable.Empty<ColorScaleValue>())
                .Where(v => v?.Color != null)
                .Select(v => (v.Value, v.Color.Color))
                .OrderBy(s => s.Value)
                .ToArray();
            return new ColorizerInterpoler(discrete, log, stops, NumericalExtrema.Create(null, null));
        }

        public ColorizerInterpoler WithExtrema(NumericalExtrema numericalExtrema)
        {
            return new ColorizerInterpoler(discrete, log, stops, numericalExtrema ?? NumericalExtrema.Create(null, null));
        }

        public RasterImageScale GetLegendScale()
        {
            var mapped = GetMappedStops();
            return new RasterImageScale(
                extrema.Minimum ?? (mapped.Length > 0 ? mapped[0].Value : null),
                extrema.Maximum ?? (mapped.Length > 0 ? mapped[mapped.Length - 1].Value : null),
                discrete,
                log,
                mapped.Select(s => s.Value).ToArray(),
                mapped.Select(s => ToHexadecimal(s.Color)).ToArray());
        }

        // The colour of a value: the colour of the stop below it (discrete), or the blend of the two stops around it.
        internal Color GetColor(double value)
        {
            var mapped = GetMappedStops();
            if (mapped.Length == 0)
            {
                return Color.Gray;
            }

            if (value <= mapped[0].Value)
            {
                return mapped[0].Color;
            }

            for (var i = 1; i < mapped.Length; i++)
            {
                if (value < mapped[i].Value)
                {
                    var (lowValue, lowColor) = mapped[i - 1];
                    var (highValue, highColor) = mapped[i];
                    if (discrete)
                    {
                        return lowColor;
                    }

                    var ratio = Position(lowValue, highValue, value);
                    return Color.FromArgb(
                        Blend(lowColor.R, highColor.R, ratio),
                        Blend(lowColor.G, highColor.G, ratio),
                        Blend(lowColor.B, highColor.B, ratio));
                }
            }

            return mapped[mapped.Length - 1].Color;
        }

        // The stops placed over the extrema: the scale's own range is stretched to [Minimum, Maximum]
        // (logarithmically when asked and both bounds are positive); without both bounds the stops keep their values.
        private (double Value, Color Color)[] GetMappedStops()
        {
            if (stops.Length == 0 || !extrema.Minimum.HasValue || !extrema.Maximum.HasValue)
            {
                return stops;
            }

            var scaleMin = stops[0].Value;
            var scaleMax = stops[stops.Length - 1].Value;
            var min = extrema.Minimum.Value;
            var max = extrema.Maximum.Value;
            var useLog = log && min > 0 && max > 0;
            return stops.Select(s =>
            {
                var ratio = scaleMax > scaleMin ? (s.Value - scaleMin) / (scaleMax - scaleMin) : 0d;
                var value = useLog
                    ? Math.Exp(Math.Log(min) + ratio * (Math.Log(max) - Math.Log(min)))
                    : min + ratio * (max - min);
                return (value, s.Color);
            }).ToArray();
        }

        private double Position(double low, double high, double value)
        {
            if (high <= low)
            {
                return 0d;
            }

            if (log && low > 0 && value > 0)
            {
                return (Math.Log(value) - Math.Log(low)) / (Math.Log(high) - Math.Log(low));
            }

            return (value - low) / (high - low);
        }

        private static int Blend(int low, int high, double ratio)
        {
            return (int)Math.Round(low + (high - low) * Math.Clamp(ratio, 0d, 1d));
        }

        private static string ToHexadecimal(Color color)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "#{0:x2}{1:x2}{2:x2}", color.R, color.G, color.B);
        }
    }
}
