// Stand-in for the platform's sample deletion criteria (which series, which period).
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s.TimeSeries.Sql
{
    // The samples with Start <= Time <= End.
    public class DataSamplesDeletionCriteria
    {
        public DataSamplesDeletionCriteria(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        internal DateTime Start { get; }

        internal DateTime End { get; }
    }

    public class TimeSeriesDataSamplesDeletion
    {
        public TimeSeriesDataSamplesDeletion(TimeSeriesBase timeSeries, DataSamplesDeletionCriteria criteria)
        {
            TimeSeries = timeSeries;
            Criteria = criteria;
        }

        internal TimeSeriesBase TimeSeries { get; }

        internal DataSamplesDeletionCriteria Criteria { get; }
    }

    public class TimeSeriesDataSamplesDeletionCriteria
    {
        public List<TimeSeriesDataSamplesDeletion> TimeSeries { get; } = new List<TimeSeriesDataSamplesDeletion>();
    }

    public class TimeSeriesDataSamplesDeletionOptions
    {
    }
}
