using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// Reads a <see cref="FormDataResponse"/> as the class named by its "$type" (the DataType of
    /// its column); without one, an item with "tabValues" is a table value and any other a scalar
    /// value. Only these two classes can be chosen. Writing is left to the serializer.
    /// </summary>
    internal sealed class FormDataResponseJsonConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(FormDataResponse).IsAssignableFrom(objectType);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var json = JObject.Load(reader);
            var typeName = json.GetValue("$type", StringComparison.Ordinal)?.ToString().Split(',')[0].Trim();
            json.Remove("$type");

            var type = objectType;
            if (objectType == typeof(FormDataResponse))
            {
                var isTable = typeName != null
                    ? typeName == typeof(FormTableTimeSeriesResponse).FullName
                    : json.GetValue(nameof(FormTableTimeSeriesResponse.TabValues), StringComparison.OrdinalIgnoreCase) != null;
                type = isTable ? typeof(FormTableTimeSeriesResponse) : typeof(FormDoubleDataSampleResponse);
            }

            var result = (FormDataResponse)Activator.CreateInstance(type)!;
            using (var jsonReader = json.CreateReader())
            {
                serializer.Populate(jsonReader, result);
            }

            return result;
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
