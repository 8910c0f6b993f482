/*
 * Carries one dashboard definition as a single string, serialized as a data contract.
 */
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.Dashboard
{
    [DataContract(Namespace = "http://schemas.vendor.example/influx/web/1.0.0")]
    public class DashboardComposition
    {
        public DashboardComposition()
        {
        }
        
        [DataMember]
        public string DashboardDefinition { get; set; }
    }
}
