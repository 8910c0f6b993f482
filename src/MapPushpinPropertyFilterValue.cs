/*
 * One option of a pushpin property filter: the raw value and its localisable label.
 */
using FendaVia.Em2s;

namespace FendaVia.Influx.WebApi
{
    public class MapPushpinPropertyFilterValue
    {
        public string Value { get; set; } = null!;
        public LocalizableString Label { get; set; } = null!;
    }
}
