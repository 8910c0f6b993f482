/*
 * Serializable summary of any entity: its id, name, description, the simple name of its runtime
 * type and its ToString text.
 */
using System;
using System.Runtime.Serialization;
using FendaVia.Em2s;

namespace FendaVia.Influx.WebApi
{
		[DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
		public class EntityInfo
		{
				public EntityInfo(IEntityBase entity)
				{
						Id = entity.Id;
						Name = entity.Name;
						Descriptions = entity.Description;
						// GetType gives the concrete runtime class, so a subclass reports its own
						// name rather than a base name.
						Type = entity.GetType().Name;
						FullName = entity.ToString();
				}

				[DataMember]
				public Guid Id { get; private set; }
				[DataMember]
				public string Name { get; private set; }
				[DataMember]
				public string FullName { get; private set; }
				[DataMember]
				public string Descriptions { get; private set; }
				[DataMember]
				public string Type { get; private set; }
		}
}
