/*
 * Builds a mass import mapping tree by walking a sample entity through model metadata. Inspect
 * binds a private instance to the metadata and materializes Visit's lazy output. Visit keeps
 * data-member properties that are not excluded and not enums. Primitive, string and TimeSpan
 * properties, after unwrapping Nullable, become input leaves. Non-null embedded entity references,
 * enumerables of complex elements and other objects become non-input nodes whose children come
 * from visiting the nested value recursively.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Metadata;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Configuration
{
	[DataContract(
		Namespace = "http://schemas.example/influx/web/1.0.0"
	)]
	public sealed class MassImportEntityInspector
	{
		private readonly IModelMetadata modelMetadata;

		/// <summary>
		/// Matched against PropertyMetadata.Name, not the data member name, so these identity and
		/// bookkeeping properties are never offered for mapping.
		/// </summary>
		private readonly string[] excludedFields = {
			nameof(IEntityBase.Id),
			nameof(IEntityBase.Parent),
			nameof(Entity.VersionId),
			nameof(Entity.AttachedProperties),
			nameof(Entity.AttachedSettings)
		};

		private MassImportEntityInspector(IModelMetadata modelMetadata)
		{
			this.modelMetadata = modelMetadata;
		}

		public static MassImportEntityFieldMapping[] Inspect(IModelMetadata modelMetadata, IEntityBase entity)
		{
			var visitor = new MassImportEntityInspector(modelMetadata);
			return visitor.Visit(entity).ToArray();
		}

		private IEnumerable<MassImportEntityFieldMapping> Visit(object value)
		{
			var inputFields = modelMetadata.GetTypeMetadata(value.GetType()).Properties
				.Where(p => !string.IsNullOrWhiteSpace(p.DataMemberName))
				.Where(p => !excludedFields.Contains(p.Name))
				.Where(p => !p.Type.ClrType.IsEnum)
				.ToList();

			foreach (PropertyMetadata property in inputFields)
			{
				// The bindable check looks only at the declared type, so a string property whose
				// value is null still becomes an input field.
				var subValue = property.GetValue(value);
				var typeToCheck = ExtractTypeToCheck(property);
				if (IsBindableProperty(typeToCheck))
				{
					yield return new MassImportEntityFieldMapping(property)
					{
						IsInput = true
					};
				}
				else if (subValue != null)
				{
					// A non-embedded reference, or one with no instance, yields no mapping at all.
					if (property.IsEntityReference)
					{
						var entityRef = (IEntityReference)subValue;
						if (entityRef.Instance != null)
						{
							if (entityRef.IsEmbedded)
							{
								var fieldMapping = new MassImportEntityFieldMapping(property)
								{
									IsInput = false,
									Children = Visit(entityRef.Instance).ToArray()
								};
								yield return fieldMapping;
							}
						}
					}
					else if (IsArray(subValue.GetType()))
					{
						if (IsSupportedArrayType(subValue.GetType()))
						{
							var arrayIndex = 0;
							var arrayDataMember = new List<MassImportEntityFieldMapping>();
							foreach (var elt in (IEnumerable)subValue)
							{
								// Null elements are skipped but still advance arrayIndex, so for
								// [a, null, b] the children carry indices 0 and 2.
								if (elt != null)
								{
									arrayDataMember.Add(new MassImportEntityFieldMapping(property, arrayIndex)
									{
										IsInput = false,
										Children = Visit(elt).ToArray()
									});
								}
								arrayIndex++;
							}
							var fieldMapping = new MassImportEntityFieldMapping(property)
							{
								IsInput = false,
								Children = arrayDataMember.ToArray()
							};
							yield return fieldMapping;
						}
					}
					else
					{
						var fieldMapping = new MassImportEntityFieldMapping(property)
						{
							IsInput = false,
							Children = Visit(subValue).ToArray()
						};
						yield return fieldMapping;
					}
				}
			}
		}

		private bool IsBindableProperty(Type type)
		{
			if (type.IsPrimitive)
			{
				return true;
			}
			if (type == typeof(string))
			{
				return true;
			}
			if (type == typeof(TimeSpan))
			{
				return true;
			}
			return false;
		}

		private bool IsArray(Type type)
		{
			if (type.IsArray)
			{
				return true;
			}
			if (typeof(IEnumerable).IsAssignableFrom(type))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// The element type comes from an array or from the first generic argument of an
		/// IEnumerable&lt;T&gt;. Non-generic collections have no element type and are rejected.
		/// </summary>
		private bool IsSupportedArrayType(Type type)
		{
			Type elementType = null;
			if (type.IsArray)
			{
				elementType = type.GetElementType();
			}
			else if (type.IsGenericType && typeof(IEnumerable<>).MakeGenericType(type.GetGenericArguments().First()).IsAssignableFrom(type))
			{
				elementType = type.GetGenericArguments().First();
			}

			if (elementType == null)
			{
				return false;
			}
			if (elementType.IsPrimitive)
			{
				return false;
			}
			if (elementType == typeof(string))
			{
				return false;
			}
			if (elementType.IsEnum)
			{
				return false;
			}
			if (elementType == typeof(TimeSpan))
			{
				return false;
			}
			return true;
		}

		private Type ExtractTypeToCheck(PropertyMetadata property)
		{
			var type = Nullable.GetUnderlyingType(property.Type.ClrType);
			if (type != null)
			{
				return type;
			}
			return property.Type.ClrType;
		}
	}
}
