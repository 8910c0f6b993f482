// Stand-in for the platform's colour values and threshold colour scales (conditions on a value
// that pick a colour); plain data classes filled from the entities file.
using System.Drawing;
using System.Globalization;
using FendaVia.Em2s.TimeSeries;
using Newtonsoft.Json;

namespace FendaVia.Influx.Entities
{
    // Written in JSON as "#RRGGBB" (or "#AARRGGBB", or a known colour name).
    [JsonConverter(typeof(ColorValueJsonConverter))]
    public class ColorValue
    {
        public Color Color { get; set; }

        public string ToHexadecimal()
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0:x2}{1:x2}{2:x2}", Color.R, Color.G, Color.B);
        }
    }

    internal class ColorValueJsonConverter : JsonConverter<ColorValue>
    {
        public override void WriteJson(JsonWriter writer, ColorValue value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteValue(value.ToHexadecimal());
        }

        public override ColorValue ReadJson(JsonReader reader, Type objectType, ColorValue existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            if (reader.TokenType != JsonToken.String)
            {
                throw new JsonSerializationException("A colour must be written as a string such as \"#ff0010\".");
            }

            var text = ((string)reader.Value).Trim();
            if (text.StartsWith("#", StringComparison.Ordinal))
            {
                var hex = text.Substring(1);
                if ((hex.Length == 6 || hex.Length == 8)
                    && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
                {
                    if (hex.Length == 6)
                    {
                        argb |= 0xFF000000;
                    }

                    return new ColorValue { Color = Color.FromArgb(unchecked((int)argb)) };
                }

                throw new JsonSerializationException($"Invalid colour '{text}'.");
            }

            var named = Color.FromName(text);
            if (!named.IsKnownColor)
            {
                throw new JsonSerializationException($"Unknown colour '{text}'.");
            }

            return new ColorValue { Color = named };
        }
    }

    // A comparison of a value with a threshold, e.g. Operator ">=" and Value 80.
    public class ConfigurationCondition
    {
        // One of ">", ">=", "<", "<=", "=" ("=="), "!=".
        public string Operator { get; set; }

        public double Value { get; set; }

        public bool IsConditionVerified(double value)
        {
            switch (Operator?.Trim())
            {
                case ">":
                    return value > Value;
                case ">=":
                    return value >= Value;
                case "<":
                    return value < Value;
                case "<=":
                    return value <= Value;
                case "=":
                case "==":
                    return value == Value;
                case "!=":
                    return value != Value;
                default:
                    throw new InvalidOperationException($"Unknown condition operator '{Operator}'.");
            }
        }
    }

    public class ScaleValue
    {
        public Guid Id { get; set; }

        public ColorValue Color { get; set; }

        public int Priority { get; set; }
    }

    public class SensorThreshold
    {
        // Id of the ScaleValue whose colour applies when one of the conditions holds.
        public Guid ThresholdScaleColorId { get; set; }

        public IList<ConfigurationCondition> Conditions { get; set; } = new List<ConfigurationCondition>();
    }

    public class ThresholdColorScale
    {
        public IEnumerable<ScaleValue> ScaleValues { get; set; } = new List<ScaleValue>();
    }

    public class TimeSeriesThresholdColorScaleDefinition
    {
        public ScalarTimeSeries TimeSeries { get; set; }

        public ThresholdColorScale ThresholdColorScale { get; set; }

        public IEnumerable<SensorThreshold> SensorThresholds { get; set; } = new List<SensorThreshold>();
    }

    public interface IThresholdColorScalable
    {
        TimeSeriesThresholdColorScaleDefinition GetTimeSeriesThresholdColorScaleDefinition(string timeSeriesName);
    }
}
