/*
 * Holds the data contract namespace constants and a factory for trace sources named after this
 * namespace, which AsyncFileProcessor and DataAdminController both use.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace FendaVia.Influx.WebApi
{
	[ExcludeFromCodeCoverage]
	internal static class Consts
	{
		public const string DataContractNamespace = "http://schemas.fendavia.com/influx/web/1.0.0";
		public const string ClientDataContractNamespace = "http://schemas.fendavia.com/influx/client/1.0.0";

		public static TraceSource CreateTraceSource()
		{
			return TraceSourceExtensions.Create(typeof(Consts).Namespace);
		}
	}
}
