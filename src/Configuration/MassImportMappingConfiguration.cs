/*
 * Pairs the columns read from an import file with the entity field mapping tree, whose nodes can
 * each name a mapped column.
 */
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Configuration
{
	[DataContract(
		Namespace = "http://schemas.example/influx/web/1.0.0"
	)]
	public class MassImportMappingConfiguration
	{
		public MassImportMappingConfiguration(MassImportColumn[] columns, MassImportEntityFieldMapping[] mapping)
		{
			Columns = columns;
			Mapping = mapping;
		}

		[DataMember]
		public MassImportColumn[] Columns { get; private set; }

		[DataMember]
		public MassImportEntityFieldMapping[] Mapping { get; private set; }
	}
}
