/*
 * Wraps samples for data contract serialization; the constructor enumerates the sequence once into
 * an array.
 */
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.ECP
{
    [DataContract()]
    public class ECPResult<TClientDataSample>
    {
        public ECPResult(IEnumerable<TClientDataSample> samples)
        {
            Samples = samples.ToArray();
        }

        [DataMember]
        public TClientDataSample[] Samples { get; }
    }
}
