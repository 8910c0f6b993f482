/*
 * Packages an entity and its optional surface for serialization, adding a map geometry only when
 * the entity is a geographic area; impervious surface and network length stay unset until a caller
 * assigns them.
 */
using System.Runtime.Serialization;

using FendaVia.Em2s;
using FendaVia.Influx.Client;

namespace FendaVia.Influx.WebApi.ECP {
  [DataContract]
  public class ECPArea {
    public ECPArea() { }

    public ECPArea(IEntityBase entity, double? surface) {
      this.Entity = new ClientEntity(entity);
      this.Surface = surface;

      // Entities that are not geographic areas leave Geometry null.
      if(entity is IGeographicArea geographicEntity) {
        this.Geometry = new MapGeometry(geographicEntity);
      }
    }

    [DataMember]
    public ClientEntity Entity { get; }

    [DataMember]
    public double? Surface { get; }

    [DataMember]
    public ClientFormattedDoubleValue ImperviousSurface { get; set; }

    [DataMember]
    public ClientFormattedDoubleValue NetworkLength { get; set; }

    /// <summary>
    /// This is the only member given an explicit serialized name.
    /// </summary>
    [DataMember(Name = "geometry")]
    public MapGeometry Geometry { get; set; }
  }
}
