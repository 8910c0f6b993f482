/*
 * Turns one colour-scale stop into a serialisable threshold value and a CSS hex colour.
 */
using System.Drawing;
using System.Runtime.Serialization;
using FendaVia.Em2s;

namespace FendaVia.Influx.WebApi
{
    public class ColorScaleConfigurationItem
    {
        public ColorScaleConfigurationItem(ColorScaleValue value)
        {
            Value = value.Value;
            var color = value.Color.Color;
            // Each channel is written as two lowercase hex digits in invariant culture, so red
            // 255, green 128 and blue 0 give #ff8000; the alpha channel is not included.
            Color = StringHelper.FormatInvariantCulture("#{0}{1}{2}", color.R.ToString("x2", System.Globalization.CultureInfo.InvariantCulture), color.G.ToString("x2", System.Globalization.CultureInfo.InvariantCulture), color.B.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        }

        [DataMember]
        public double Value { get; set; }

        /// <summary>
        /// Hexadecimal CSS notation of the color
        /// </summary>
        [DataMember]
        public string Color { get; set; } = null!;
    }
}
