/*
 * Describes one import request: the target series, its samples, an optional unit, and whether
 * computation should run as part of the import.
 */
using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Data;

[DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
public class DataSamplesImportQuery
{
    [DataMember(Name = "isComputationToBeDone")]
    public bool IsComputationToBeDone { get; set; }

    [DataMember(Name = "timeseriesId")]
    public Guid TimeSeriesId { get; set; }

    [DataMember(Name = "datasamples")]
    public DataSampleImportQuery[] DataSamples { get; set; }
    
    /// <summary>
    /// Nullable, so a request may leave the unit out.
    /// </summary>
    [DataMember(Name = "unitId")]
    public Guid? UnitId { get; set; }
}
