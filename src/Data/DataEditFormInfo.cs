/*
 * Exposes an edit form as a data contract, adding a settable edition type to what the base takes
 * from it.
 */
using System.Runtime.Serialization;
using Influx.AspNetCore.Rest;

namespace FendaVia.Influx.WebApi.Data;

[DataContract]
public class DataEditFormInfo : EntityInfo
{
    public DataEditFormInfo(DataEditForm editForm)
        : base(editForm)
    {
    }
    
    [DataMember]
    public string EditionType { get; set; }
}
