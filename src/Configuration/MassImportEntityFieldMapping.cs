/*
 * One node of a mass import mapping tree for an entity property. It holds the data member name,
 * the display name, whether a column value binds to it directly, an optional mapped column, and
 * child nodes for nested objects or array elements.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Metadata;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Configuration
{
	[DataContract(
		Namespace = "http://schemas.example/influx/web/1.0.0"
	)]
	public sealed class MassImportEntityFieldMapping
	{
		public MassImportEntityFieldMapping(PropertyMetadata property)
		{
			PropertyName = property.DataMemberName;
			DisplayName = property.DisplayName.Value;
			IsInput = false;
		}

		/// <summary>
		/// Builds a node for one array element; ArrayIndex keeps that element's position, so the
		/// third element carries 2.
		/// </summary>
		public MassImportEntityFieldMapping(PropertyMetadata property, int arrayIndex) : this(property)
		{
			IsArray = true;
			ArrayIndex = arrayIndex;
		}

		[DataMember]
		public bool IsInput { get; set; }

		[DataMember]
		public string PropertyName { get; private set; }

		[DataMember]
		public string DisplayName { get; set; }

		[DataMember]
		public MassImportColumn MappedColumn { get; set; }

		[DataMember]
		public bool IsArray { get; set; }

		[DataMember]
		public int? ArrayIndex { get; set; }

		[DataMember]
		public MassImportEntityFieldMapping[] Children { get; set; }
	}
}
