// Stand-in for the platform's spreadsheet time series report formats.
namespace FendaVia.Em2s.Reporting.TimeSeries
{
    public enum SpreadsheetTimeSeriesReportFormat
    {
        Xlsx,
    }
}
