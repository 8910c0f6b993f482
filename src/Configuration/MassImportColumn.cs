/*
 * Serializable description of one file column. It holds the zero-based position used to index row
 * arrays and the header text, and only this assembly can create it.
 */
using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Configuration
{
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public sealed class MassImportColumn
    {
        internal MassImportColumn(Int32 index, String name)
        {
            this.Index = index;
            this.Name = name;
        }

        [DataMember]
        public Int32 Index { get; private set; }

        [DataMember]
        public String Name { get; private set; }
    }
}
