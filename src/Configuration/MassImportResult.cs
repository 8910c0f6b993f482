/*
 * Outcome of a mass import: the added entities, one client info record per entity tagged with its
 * data contract full name from model metadata, and the error messages.
 */
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Metadata;
using Lordetro.Em2s.Configuration.Services;
using FendaVia.Influx;
using System.Collections.Generic;
using System.Linq;

namespace FendaVia.Influx.WebApi.Configuration
{
	[DataContract(
		Namespace = "http://schemas.example/influx/web/1.0.0"
	)]
	public class MassImportResult
	{
		public MassImportResult(IModelMetadata modelMetadata, IEnumerable<IEntityBase> addedEntities, IEnumerable<string> errors)
		{
			// ReSharper disable once PossibleMultipleEnumeration
			AddedEntities = addedEntities.ToArray();
			// addedEntities is enumerated once, and Entities is built from the resulting array, so
			// both arrays share order and length.
			Entities = AddedEntities.Select(e =>
			{
				var typeMetadata = modelMetadata.GetTypeMetadata(e.GetType());
				return new ClientEntityInfo(e, typeMetadata.DataContractFullName);
			}).ToArray();
			Errors = errors.ToArray();
		}

		[DataMember]
		public IEntityBase[] AddedEntities { get; private set; }

		[DataMember]
		public ClientEntityInfo[] Entities { get; private set; }

		[DataMember]
		public string[] Errors { get; private set; }
	}
}
