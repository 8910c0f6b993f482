// Stand-in for the platform's web API body naming a series and a value to save.
namespace Lordetro.Em2s.Application.Web.API.Abstractions.TimeSeries
{
    public class TimeSeriesInfoWithValue
    {
        public string TimeSeriesId { get; set; }

        public double Value { get; set; }
    }
}
