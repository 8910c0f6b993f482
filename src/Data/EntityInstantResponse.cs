/*
 * Wraps a serialized payload string. The constructor sets Data, which can still be changed
 * afterwards.
 */
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Data;

[DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
public class EntityInstantResponse
{
    public EntityInstantResponse(string data)
    {
        Data = data;
    }

    [DataMember]
    public string Data { get; set; }
}
