/*
 * Imports rows of a tabular file as entities modeled on a template entity. GetMappingConfiguration
 * pairs the file's columns with the template's inspected property mapping. ImportFile clones the
 * template once per data row, writes the mapped cell values into the clone and its nested objects,
 * and validates each clone. Parse failures and validation errors are gathered in a list field
 * shared by the whole instance, which ImportFile clears when it starts.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Metadata;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FendaVia.Influx.WebApi.Configuration
{
    public sealed class MassImport
    {
        /// <summary>
        /// Matches the numeric TryParse overloads that take NumberStyles and a format provider, so
        /// one helper can try several cultures for any of those types.
        /// </summary>
        private delegate bool TryParseDelegate<TValue>(String s, NumberStyles style, IFormatProvider provider, out TValue result);

        private readonly IConfigurationApplication application;
        private readonly IModelMetadata modelMetadata;
        private readonly IMassImportFileReader fileReader;
        private readonly List<String> errors = new List<String>();

        public MassImport(IConfigurationApplication application, IModelMetadata modelMetadata, IMassImportFileReader fileReader)
        {
            this.application = application;
            this.modelMetadata = modelMetadata;
            this.fileReader = fileReader;
        }

        public MassImportMappingConfiguration GetMappingConfiguration(MassImportFileContent fileContent, IEntityBase entityModel)
        {
            var columns = fileReader.GetColumns(fileContent);
            var mapping = MassImportEntityInspector.Inspect(modelMetadata, entityModel);

            return new MassImportMappingConfiguration(columns, mapping);
        }

        public MassImportResult ImportFile(MassImportFileContent fileContent, EntityBase entityModel, MassImportMappingConfiguration configuration)
        {
            errors.Clear();

            var rows = fileReader.GetRows(fileContent);
            var objects = new List<IEntityBase>();
            foreach (var row in rows)
            {
                // Each row gets its own clone with new ids, so rows share no embedded objects.
                var instance = EntityHelper.Clone(entityModel, modelMetadata);

                ProcessRow(configuration.Mapping, row, instance);

                objects.Add(instance);

                // Only errors of type Error are kept. This local shadows the field, which is why
                // the next statement uses this.errors.
                var errors = instance.Validate(application).Errors
                                     .Where(e => e.Type == ObjectValidationErrorType.Error)
                                     .Select(e => e.Message);

                this.errors.AddRange(errors);
            }


            // The result receives the field list itself, not a copy.
            return new MassImportResult(modelMetadata, objects, errors);
        }

        /// <summary>
        /// Applies the mapping tree depth-first to the target. Input mappings that have a mapped
        /// column set a property from that cell. Mappings with children descend into the property's
        /// value, or into an embedded reference's instance.
        /// </summary>
        private void ProcessRow(MassImportEntityFieldMapping[] mappings, string[] row, Object target)
        {
            var type = this.modelMetadata.GetTypeMetadata(target.GetType());

            foreach (var mapping in mappings)
            {
                // An element mapping of a collection applies its children to the element at its index.
                if (mapping.IsArray && target is System.Collections.IEnumerable elements)
                {
                    // A missing ArrayIndex means the first element. An index past the end gives
                    // null, and the mapping is skipped; for example, ArrayIndex 2 on a two-element
                    // list does nothing.
                    var element = elements.Cast<Object>().ElementAtOrDefault(mapping.ArrayIndex ?? 0);
                    if (element != null && mapping.Children != null)
                        ProcessRow(mapping.Children, row, element);
                    continue;
                }

                // The CLR property name is tried first, then the data-member name. SingleOrDefault
                // throws if two properties share the name.
                var prop = type.Properties.SingleOrDefault(p => p.Name == mapping.PropertyName) ?? type.Properties.SingleOrDefault(p => p.DataMemberName == mapping.PropertyName);
                if (prop != null)
                {
                    if (mapping.IsInput && mapping.MappedColumn != null)
                    {
                        var column = mapping.MappedColumn;
                        // The column index must lie within the row, or this throws. Blank cells
                        // leave the template's value in place.
                        var columnValue = row[column.Index];
                        if (String.IsNullOrWhiteSpace(columnValue) == false)
                        {
                            var value = ParseValue(prop, columnValue);
                            // Null means the text could not be parsed or the type is not
                            // supported. The error is recorded, and the property keeps its
                            // template value.
                            if (value == null)
                                errors.Add($"The value '{columnValue}' of column {column.Name} is not valid for {prop.Name}.");
                            else
                                prop.SetValue(target, value);
                        }
                    }

                    if (mapping.Children != null && mapping.Children.Length > 0)
                    {
                        var children = prop.GetValue(target);
                        // The children of an embedded reference describe its instance.
                        if (children is IEntityReference reference)
                            children = reference.Instance;
                        if (children != null)
                            ProcessRow(mapping.Children, row, children);
                    }
                }

            }
        }

        private Object ParseValue(PropertyMetadata property, String columnValue)
        {
            // A nullable property parses as its underlying type, so an int? property accepts an
            // int value.
            var clrType = Nullable.GetUnderlyingType(property.Type.ClrType) ?? property.Type.ClrType;

            if (clrType == typeof(String))
                return columnValue.ToString();

            if (clrType == typeof(double))
            {
                return ParseWithCultures<double>(double.TryParse, columnValue);
            }

            if (clrType == typeof(float))
            {
                return ParseWithCultures<float>(float.TryParse, columnValue);
            }

            if (clrType == typeof(int))
            {
                return ParseWithCultures<int>(int.TryParse, columnValue);
            }

            if (clrType == typeof(long))
            {
                return ParseWithCultures<long>(long.TryParse, columnValue);
            }

            if (clrType == typeof(byte))
            {
                return ParseWithCultures<byte>(byte.TryParse, columnValue);
            }

            if (clrType == typeof(TimeSpan))
            {
                // If neither culture parses the text, control falls past the remaining checks and
                // returns null.
                if (TimeSpan.TryParse(columnValue, CultureInfo.CurrentCulture, out var value1))
                    return value1;

                if (TimeSpan.TryParse(columnValue, CultureInfo.InvariantCulture, out var value2))
                    return value2;
            }

            if (clrType == typeof(Boolean))
            {
                // Only 1 or true, ignoring case, become true. Any other non-blank text, such as
                // yes, becomes false without an error.
                if (columnValue.Equals("1", StringComparison.OrdinalIgnoreCase) || columnValue.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                return false;
            }

            return null;
        }

        private Object ParseWithCultures<TValue>(TryParseDelegate<TValue> action, String columnValue)
        {
            var result = default(TValue);

            // The current culture is tried without thousands separators. In a culture whose
            // decimal mark is a comma, 1,5 therefore parses as 1.5. The invariant fallback allows
            // separators, so 1,000 becomes 1000 when the first attempt fails.
            if (action(columnValue, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out result))
                return result;

            if (action(columnValue, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                return result;

            return null;
        }
    }
}
