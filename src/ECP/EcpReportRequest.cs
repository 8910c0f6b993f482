using System.Globalization;
using System.Runtime.Serialization;
using Microsoft.AspNetCore.Mvc;
using FendaVia.Em2s.Reporting.TimeSeries;

namespace FendaVia.Influx.WebApi.ECP
{
    /// <summary>
    /// Ecp report Http request container
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/influx/web/1.0.0")]
    public class EcpReportRequest
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EcpReportRequest()
        {
        }

        /// <summary>
        /// Constructor for simple creations.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        public EcpReportRequest(DateTime start, DateTime end)
        {
            // Both values are expected in UTC, since the file name and the report header convert
            // them from UTC to the client zone.
            Start = start;
            End = end;
        }

        /// <summary>
        /// Report period start
        /// </summary>
        [DataMember(Name = "start")]
        public DateTime Start { get; set; }

        /// <summary>
        /// Report period end
        /// </summary>
        [DataMember(Name = "end")]
        public DateTime End { get; set; }

        /// <summary>
        /// Always the default format value; it is serialized but cannot be set by a caller.
        /// </summary>
        [DataMember]
        public SpreadsheetTimeSeriesReportFormat TemplateFormat => default(SpreadsheetTimeSeriesReportFormat);

        /// <summary>
        /// returns the file name of the report
        /// </summary>
        /// <param name="clientTimeZone">The client time zone</param>
        /// <returns>the file name</returns>
        public string GetReportFileName(TimeZoneInfo clientTimeZone)
        {
            // ConvertTimeFromUtc rejects a DateTime whose Kind is Local, so Start and End must be
            // UTC or Unspecified.
            var start = TimeZoneInfo.ConvertTimeFromUtc(Start, clientTimeZone);
            var end = TimeZoneInfo.ConvertTimeFromUtc(End, clientTimeZone);

            // The short date pattern of the UI culture may contain slashes, for example
            // 01/02/2024, which become dashes in the file name.
            return $"Ecp_{start.ToString("d", CultureInfo.CurrentUICulture)}-{end.ToString("d", CultureInfo.CurrentUICulture)}.csv".Replace('/', '-');
        }
    }
}
