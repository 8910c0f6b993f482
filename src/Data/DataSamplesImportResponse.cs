/*
 * Returns the outcome of a sample import as one text message named importResultMessage.
 */
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Data;

[DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
public class DataSamplesImportResponse
{
    [DataMember(Name = "importResultMessage")]
    public string ImportResultMessage { get; set; }
}
