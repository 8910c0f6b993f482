/*
 * Builds JSON text by hand from entities, reading time series values at the time context's query
 * time. SerializeAsync writes each entity as one object. Time series go through
 * SerializeTimeSeriesAsync; other entities go through SerializeEntityAsync, which writes fixed
 * fields, then properties taken from model metadata, then registered extensions. Entity references
 * and collections recurse with the depth lowered by one and stop at zero, while time series
 * references ignore depth. Property lists per type and time series fragments are cached in
 * dictionaries for the instance's lifetime, so repeated calls on one serializer reuse them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FendaVia.Em2s;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.TimeSeries;
using IServiceProvider = FendaVia.Em2s.IServiceProvider;

namespace FendaVia.Influx.WebApi.Data;

internal class EntitySerializer
{
    /// <summary>
    /// Placeholder displayValue written whenever no sample is available.
    /// </summary>
    private const string DefaultDisplayValue = "---";

    private readonly TimeContext _timeContext;
    /// <summary>
    /// Keyed by series id and whether it is met as a reference; a series met twice in the same
    /// way is serialized once.
    /// </summary>
    private readonly Dictionary<(Guid, bool), List<string>> _serializedTimeSeries;
    /// <summary>
    /// Filled on the first SerializeEntityAsync call for each runtime type and reused after that.
    /// </summary>
    private readonly Dictionary<Type, PropertyMetadata[]> _propertiesPerType;
    /// <summary>
    /// Run for every serialized entity, nested ones included, in the order added; blank results are
    /// dropped.
    /// </summary>
    private readonly List<Func<EntityBase, string>> _entityExtensions;
    private readonly IFutureFallbackTimeSeriesService _futureFallbackTimeSeriesService;
    private readonly IFormattedDataSampleConverter _formattedDataSampleConverter;
    private readonly IModelMetadata _modelMetadata;
    private readonly IServiceProvider _serviceProvider;
    private readonly IQuantityService _quantityService;

    public EntitySerializer(IServiceProvider serviceProvider, TimeContext timeContext)
    {
        _serviceProvider = serviceProvider;
        _timeContext = timeContext;
        _serializedTimeSeries = new Dictionary<(Guid, bool), List<string>>();
        _propertiesPerType = new Dictionary<Type, PropertyMetadata[]>();
        _entityExtensions = new List<Func<EntityBase, string>>();
        // Services are resolved once here and used by every later call.
        _futureFallbackTimeSeriesService = serviceProvider.GetService<IFutureFallbackTimeSeriesService>();
        _formattedDataSampleConverter = serviceProvider.GetService<IFormattedDataSampleConverter>();
        _modelMetadata = serviceProvider.GetService<IModelMetadata>();
        _quantityService = serviceProvider.GetService<IQuantityService>();
    }

    /// <summary>
    /// Wraps the output in array brackets only when there is more than one entity: two entities
    /// give "[{...},{...}]", one gives a bare object, and none gives an empty string. A top-level
    /// time series is serialized as a reference, so it also gets id, description and mnemonic.
    /// </summary>
    public async Task<string> SerializeAsync(EntitySerializerInformation entityInformation, CancellationToken cancellationToken)
    {
        var builder = new StringBuilder();
        
        if (entityInformation.Entities.Length > 1)
        {
            builder.Append("[");
        }

        var first = true;
        foreach (var entity in entityInformation.Entities)
        {
            if (first)
            {
                first = false;
                builder.Append("{");
            }
            else
            {
                builder.Append(",{");
            }

            var serializationResult = string.Empty;
            if (entity is ScalarTimeSeries timeSeries)
            {
                var timeSeriesSerializationResult =
                    await SerializeTimeSeriesAsync(timeSeries, true, cancellationToken).ConfigureAwait(false);
                serializationResult = string.Join(",", timeSeriesSerializationResult);
            }
            else
            {
                var entitySerializationResult = await SerializeEntityAsync(
                    entity,
                    entityInformation.QueryDepth,
                    cancellationToken)
                        .ConfigureAwait(false);
                serializationResult = string.Join(",", entitySerializationResult);
            }

            builder.Append(serializationResult);
            builder.Append("}");
        }

        if (entityInformation.Entities.Length > 1)
        {
            builder.Append("]");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Each function receives the entity and must return a complete "key":value fragment, which is
    /// appended as is. Functions added after an entity is serialized have no effect on that entity.
    /// </summary>
    internal void AddEntityExtension(Func<EntityBase, string> action)
    {
        _entityExtensions.Add(action);
    }

    /// <summary>
    /// These four fields always come first for non-series entities, which is why GetProperties
    /// excludes them. The id uses the Guid's default text form; the text fields are escaped with
    /// ToJsonString.
    /// </summary>
    private static List<string> SerializeDefaultProperties(EntityBase entity)
    {
        return new List<string>
        {
            $"\"id\":\"{entity.Id}\"",
            $"\"name\":\"{entity.Name.ToJsonString()}\"",
            $"\"description\":\"{entity.Description.ToJsonString()}\"",
            $"\"mnemonic\":\"{entity.Mnemonic.ToJsonString()}\""
        };
    }

    /// <summary>
    /// The bool is interpolated inside quotes, so the output is the string "True" or "False" rather
    /// than a JSON boolean.
    /// </summary>
    private static string AppendInstantDisplayValidity(IInstantDisplayValidity entity, DateTime time)
    {
        return $"\"hasRecentData\":\"{entity.HasRecentData(time)}\"";
    }

    /// <summary>
    /// Used for a time series reference whose instance is null. Unlike the missing-sample branch of
    /// SerializeTimeSeriesAsync, it writes no name and no quality.
    /// </summary>
    private static IEnumerable<string> SerializeNullTimeseries()
    {
        yield return "\"quantityId\": null";
        yield return "\"time\":null";
        yield return "\"value\":null";
        yield return $"\"displayValue\":\"{DefaultDisplayValue}\"";
        yield return "\"isValid\": false";
        yield return "\"isMissing\": true";
    }

    /// <summary>
    /// Booleans are written as 1 or 0; callers pass only values of bool properties, so the cast
    /// holds.
    /// </summary>
    private static int ConvertToInt(object value)
    {
        return (bool) value ? 1 : 0;
    }

    /// <summary>
    /// At depth zero, collection properties are skipped entirely.
    /// </summary>
    private static bool CanSerializeCollection(int queryDepth, PropertyMetadata property)
    {
        return queryDepth > 0 && ReflectionTools.IsEntityCollection(property.Type.ClrType);
    }

    private async Task<IEnumerable<string>> SerializeTimeSeriesAsync(
        ScalarTimeSeries timeSeries,
        bool isReference,
        CancellationToken cancellationToken)
    {
        // Returns the cached fragments of an earlier call with the same isReference, which adds
        // id, description and mnemonic.
        if (_serializedTimeSeries.TryGetValue((timeSeries.Id, isReference), out var result))
        {
            return result;
        }
        
        // Every series handled by one serializer is read at the same query time, which is what
        // makes caching per id valid.
        var timeSeriesQueryTime = _timeContext.QueryTime;

        var dataSample = await _futureFallbackTimeSeriesService
            .GetDataSampleAsync(timeSeries, timeSeriesQueryTime, _timeContext.FilterDataWithArrivalTime, cancellationToken)
            .ConfigureAwait(false);

        // The name always comes first. Id, description and mnemonic follow only in the reference
        // form.
        result = new List<string>
        {
            $"\"name\":\"{timeSeries.Name.ToJsonString()}\""
        };

        if (isReference)
        {
            result.Add($"\"id\":\"{timeSeries.Id}\"");
            result.Add($"\"description\":\"{timeSeries.Description.ToJsonString()}\"");
            result.Add($"\"mnemonic\":\"{timeSeries.Mnemonic.ToJsonString()}\"");
        }
        if (timeSeries.QuantityId is not null)
        {
            result.Add($"\"quantityId\":\"{timeSeries.QuantityId}\"");
        }
        else
        {
            result.Add("\"quantityId\":null");
        }

        // Matches only a non-null sample that is not flagged missing; a null sample takes the else
        // branch.
        if (dataSample is { IsMissing: false })
        {
            var convertedSample = _formattedDataSampleConverter.GetFormattedDataSample(timeSeries, dataSample);

            // Writes the time as yyyy-MM-ddTHH:mm:ss with a literal Z. The value is not converted
            // to UTC here.
            result.Add(FormattableString.Invariant($"\"time\":\"{convertedSample.Time:yyyy-MM-dd}T{convertedSample.Time:HH:mm:ss}Z\""));
            // Invariant formatting keeps the decimal separator a dot, so the value stays a valid
            // JSON number in any culture.
            result.Add(FormattableString.Invariant($"\"value\":{convertedSample.Value}"));
            result.Add($"\"displayValue\":\"{convertedSample.DisplayValue.ToJsonString()}\"");
            result.Add($"\"isValid\":{(convertedSample.IsValid ? "true" : "false")}");
            // Quality and status enum names are lowercased. The missing branch writes quality
            // "bad" and no status field.
            result.Add($"\"quality\":\"{convertedSample.Quality.ToString().ToLower()}\"");
            result.Add($"\"status\":\"{convertedSample.Status.ToString().ToLower()}\"");
            result.Add("\"isMissing\":false");
        }
        else
        {
            result.Add("\"time\":null");
            result.Add("\"value\":null");
            result.Add($"\"displayValue\":\"{DefaultDisplayValue}\"");
            result.Add("\"isValid\":false");
            result.Add("\"quality\":\"bad\"");
            result.Add("\"isMissing\":true");
        }
        
        // Stored under the same key checked above, so later meetings of this series in the same
        // form return this list.
        _serializedTimeSeries.Add((timeSeries.Id, isReference), result);
        return result;
    }

    /// <summary>
    /// Output order is fixed fields, then the validity flag for IInstantDisplayValidity entities,
    /// then metadata properties, then extensions. queryDepth is passed down unchanged and lowered
    /// only when recursing into references or collections.
    /// </summary>
    private async Task<IEnumerable<string>> SerializeEntityAsync(EntityBase entity, int queryDepth, CancellationToken cancellationToken)
    {
        if (!_propertiesPerType.TryGetValue(entity.GetType(), out var properties))
        {
            properties = GetProperties(entity);
            _propertiesPerType.Add(entity.GetType(), properties);
        }

        var result = SerializeDefaultProperties(entity);

        if (entity is IInstantDisplayValidity instantDisplayValidity)
        {
            result.Add(AppendInstantDisplayValidity(instantDisplayValidity, _timeContext.QueryTime));
        }

        await SerializeAdvancedProperties(entity, queryDepth, properties, result, cancellationToken).ConfigureAwait(false);

        foreach (var entityExtension in _entityExtensions)
        {
            var extra = entityExtension(entity);
            if (!string.IsNullOrWhiteSpace(extra))
            {
                result.Add(extra);
            }
        }

        return result;
    }

    /// <summary>
    /// Null property values produce no key at all. Branch order matters: entity references are
    /// checked before the plain types, and collections come last. Property types that match no
    /// branch are left out of the output.
    /// </summary>
    private async Task SerializeAdvancedProperties(
        EntityBase entity,
        int queryDepth,
        PropertyMetadata[] properties,
        List<string> result,
        CancellationToken cancellationToken)
    {
        foreach (var property in properties)
        {
            var propertyValue = property.GetValue(entity);

            if (propertyValue is not null)
            {
                // The JSON key is the data member name in camel case, not the CLR property name.
                var propertyName = property.DataMemberName.ToCamelCase();
                if (property.IsEntityReference)
                {
                    await SerializeEntityReference(queryDepth, result, propertyValue, propertyName, cancellationToken).ConfigureAwait(false);
                }
                else if (property.Type.ClrType == typeof(ScalarTimeSeries))
                {
                    var timeSeries = (ScalarTimeSeries) propertyValue;
                    var builder = new StringBuilder();
                    // The doubled brace in the format string yields one literal opening brace.
                    builder.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":{{", propertyName);
                    var serializationResult = string.Join(
                        ",",
                        await SerializeTimeSeriesAsync(timeSeries, false, cancellationToken).ConfigureAwait(false));
                    builder.Append(serializationResult);
                    builder.Append("}");
                    result.Add(builder.ToString());
                }
                else if (property.Type.ClrType == typeof(string))
                {
                    result.Add($"\"{propertyName}\":\"{propertyValue.ToString().ToJsonString()}\"");
                }
                else if (property.Type.ClrType == typeof(bool))
                {
                    result.Add($"\"{propertyName}\":{ConvertToInt(propertyValue)}");
                }
                else if (property.Type.ClrType == typeof(int))
                {
                    result.Add(FormattableString.Invariant($"\"{propertyName}\":{propertyValue}"));
                }
                else if (property.Type.ClrType == typeof(double))
                {
                    // FormatDouble reads the value again from the entity and may convert it to a
                    // display unit.
                    result.Add(FormatDouble(property, entity));
                }
                else if (property.Type.ClrType == typeof(TimeSpan))
                {
                    // A TimeSpan is written as total seconds; for example 1.5 minutes gives 90.
                    result.Add(FormattableString.Invariant($"\"{propertyName}\":{((TimeSpan) propertyValue).TotalSeconds}"));
                }
                else if (property.Type.ClrType.IsEnum)
                {
                    // Enums are written by name as strings.
                    result.Add($"\"{propertyName}\":\"{propertyValue.ToString().ToJsonString()}\"");
                }
                else if (CanSerializeCollection(queryDepth, property))
                {
                    await SerializeEntityCollection(queryDepth, result, propertyValue, propertyName, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Items whose Instance is null are dropped. If none remain, the property is omitted rather
    /// than written as an empty array. Each item is serialized at depth minus one. Example: depth 1
    /// gives items at depth 0, with their fixed fields, scalar and time series values, but no
    /// further entity references or collections.
    /// </summary>
    private async Task SerializeEntityCollection(int queryDepth, List<string> result, object value, string propertyName, CancellationToken cancellationToken)
    {
        var references = new List<IEntityReference>();
        foreach (IEntityReference reference in (IEnumerable) value)
        {
            if (reference.Instance is not null)
            {
                references.Add(reference);
            }
        }

        // An empty result adds no key at all, so clients cannot tell an empty collection from a
        // missing one.
        if (references.Count > 0)
        {
            var builder = new StringBuilder();
            builder.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":[", propertyName);
            var first = true;
            foreach (var reference in references)
            {
                builder.Append(first ? "{" : ",{");
                builder.Append(string.Join(",", await SerializeEntityAsync(
                    (EntityBase) reference.Instance, queryDepth - 1, cancellationToken)
                        .ConfigureAwait(false)));
                builder.Append("}");
                first = false;
            }

            builder.Append("]");
            result.Add(builder.ToString());
        }
    }

    /// <summary>
    /// A time series reference is always written, whatever the depth, in the non-reference form
    /// without an id. A null instance falls back to the placeholder fields. Other references are
    /// written only while depth is above zero and the instance is not null, recursing at depth
    /// minus one.
    /// </summary>
    private async Task SerializeEntityReference(int queryDepth, List<string> result, object value, string propertyName, CancellationToken cancellationToken)
    {
        if (value is EntityReference<ScalarTimeSeries> timeSeriesReference)
        {
            var builder = new StringBuilder();
            builder.Append($"\"{propertyName}\":{{");
            if (timeSeriesReference.Instance is not null)
            {
                var localizedTimeSeriesReference = await SerializeTimeSeriesAsync(timeSeriesReference.Instance, false, cancellationToken)
                    .ConfigureAwait(false);
                var serializationResult = string.Join(",", localizedTimeSeriesReference);
                builder.Append(serializationResult);
            }
            else
            {
                var serializationResult = string.Join(",", SerializeNullTimeseries());
                builder.Append(serializationResult);
            }
            builder.Append("}");
            result.Add(builder.ToString());
        }
        else if (queryDepth > 0)
        {
            var instance = ((IEntityReference) value).Instance;
            if (instance is not null)
            {
                var builder = new StringBuilder();
                builder.Append($"\"{propertyName}\":{{");
                builder.Append(
                    string.Join(",", await SerializeEntityAsync((EntityBase) instance, queryDepth - 1, cancellationToken)
                        .ConfigureAwait(false)));
                builder.Append("}");
                result.Add(builder.ToString());
            }
        }
    }

    /// <summary>
    /// Skips properties without a data member name, and skips the listed names, which are either
    /// written by SerializeDefaultProperties or never emitted.
    /// </summary>
    private PropertyMetadata[] GetProperties(EntityBase entity)
    {
        var excludeProperties = new[]
        {
            "Id",
            "Name",
            "Description",
            "Mnemonic",
            "Parent",
            "ParentReference",
            "VersionId",
            "Attributes"
        };

        return _modelMetadata.GetTypeMetadata(entity.GetType())
            .Properties.Where(p => 
                !string.IsNullOrWhiteSpace(p.DataMemberName) && !excludeProperties.Contains(p.Name))
            .ToArray();
    }

    /// <summary>
    /// Without a quantity attribute, the raw value is written with invariant formatting. With one,
    /// the value is converted to the quantity's display unit and the result is serialized with
    /// System.Text.Json in camel case. That JSON is embedded as the property's value.
    /// </summary>
    private string FormatDouble(PropertyMetadata property, EntityBase entity)
    {
        var formattedName = GetFormattedName(property);
        var value = property.GetValue(entity);

        var quantityId = GetQuantityFromSerializationAttribute(property.DataMemberName, entity);

        if (quantityId.HasValue)
        {
            // The cast to double? lets the conversion take the boxed double read above.
            value = JsonSerializer.Serialize(_quantityService.GetQuantity(quantityId.Value).ConvertAndFormatToDisplayUnit((double?) value), new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
        }
        
        return FormattableString.Invariant($"\"{formattedName}\":{value}");
    }

    /// <summary>
    /// Looks up the CLR property by its data member name through reflection. Returns null when
    /// either the property or the SerializationStandardQuantityAttribute is absent.
    /// </summary>
    private StandardQuantities? GetQuantityFromSerializationAttribute(string propertyName, EntityBase entity)
    {
        var property = entity.GetType().GetPropertyFromDataMemberName(propertyName);
        var attribute = property?.GetCustomAttribute(typeof(SerializationStandardQuantityAttribute));
        return (attribute as SerializationStandardQuantityAttribute)?.Quantity;
    }

    private string GetFormattedName(PropertyMetadata property)
    {
        return property.DataMemberName.ToCamelCase();
    }
}
