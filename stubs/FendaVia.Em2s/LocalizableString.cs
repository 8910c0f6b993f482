// Stand-in for the platform's localizable text (a single plain text here; no resource lookup) and the
// display-name attribute that carries one.
using Newtonsoft.Json;

namespace FendaVia.Em2s
{
    [JsonConverter(typeof(LocalizableStringJsonConverter))]
    public class LocalizableString
    {
        private readonly string value;

        private LocalizableString(string value)
        {
            this.value = value;
        }

        public static LocalizableString FromString(string value)
        {
            return new LocalizableString(value);
        }

        public static implicit operator string(LocalizableString localizableString)
        {
            return localizableString?.value;
        }

        public override string ToString()
        {
            return value;
        }
    }

    // Writes and reads a LocalizableString as a plain JSON string.
    internal sealed class LocalizableStringJsonConverter : JsonConverter<LocalizableString>
    {
        public override void WriteJson(JsonWriter writer, LocalizableString value, JsonSerializer serializer)
        {
            writer.WriteValue((string)value);
        }

        public override LocalizableString ReadJson(JsonReader reader, Type objectType, LocalizableString existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            return reader.TokenType == JsonToken.Null ? null : LocalizableString.FromString(Convert.ToString(reader.Value, System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
    public class LocalizableDisplayNameAttribute : Attribute
    {
        public LocalizableDisplayNameAttribute(string displayName)
        {
            LocalizableDisplayName = LocalizableString.FromString(displayName);
        }

        public LocalizableString LocalizableDisplayName { get; set; }
    }
}
