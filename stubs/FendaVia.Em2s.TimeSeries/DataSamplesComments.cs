// Stand-in for the platform's sample comments and their manager (in-memory): comments are kept per data
// container and series, each attached to sample times.
using System.Collections.Concurrent;

namespace FendaVia.Em2s.TimeSeries
{
    public class DataSamplesComment
    {
        public string Category { get; set; }

        public string Comment { get; set; }

        public DateTime UpdatedDateTime { get; set; }
    }

    public class DataSamplesCommentTime
    {
        public DateTime Time { get; set; }

        public IEnumerable<DataSamplesComment> Comments { get; set; }
    }

    public class DataSamplesComments
    {
        public IEnumerable<DataSamplesCommentTime> Times { get; set; }
    }

    public class DataSamplesCommentCreation
    {
        public DataSamplesCommentCreation(string category, string comment, IList<DateTime> times)
        {
            Category = category;
            Comment = comment;
            Times = times;
        }

        internal string Category { get; }

        internal string Comment { get; }

        internal IList<DateTime> Times { get; }
    }

    // The comments of the sample times within the interval (bounds included).
    public class DataSamplesCommentCriteria
    {
        public DataSamplesCommentCriteria(IntervalTime interval)
        {
            Interval = interval;
        }

        internal IntervalTime Interval { get; }
    }

    public interface IDataSamplesCommentManager
    {
        Task<DataSamplesComments> FindAsync(TimeSeriesDataContainer container, TimeSeriesBase timeSeries, DataSamplesCommentCriteria criteria);

        Task AddAsync(TimeSeriesDataContainer container, TimeSeriesBase timeSeries, DataSamplesCommentCreation comment);
    }

    public class DataSamplesCommentManager : IDataSamplesCommentManager
    {
        private readonly ConcurrentDictionary<(int ContainerId, Guid TimeSeriesId), List<(DateTime Time, DataSamplesComment Comment)>> comments =
            new ConcurrentDictionary<(int ContainerId, Guid TimeSeriesId), List<(DateTime Time, DataSamplesComment Comment)>>();

        public DataSamplesCommentManager()
        {
        }

        public Task<DataSamplesComments> FindAsync(TimeSeriesDataContainer container, TimeSeriesBase timeSeries, DataSamplesCommentCriteria criteria)
        {
            ArgumentNullException.ThrowIfNull(timeSeries);
            var result = new List<DataSamplesCommentTime>();
            if (comments.TryGetValue(Key(container, timeSeries), out var stored))
            {
                var start = criteria?.Interval != null ? TimeSeriesBase.ToUtc(criteria.Interval.Start) : DateTime.MinValue;
                var end = criteria?.Interval != null ? TimeSeriesBase.ToUtc(criteria.Interval.End) : DateTime.MaxValue;
                lock (stored)
                {
                    result = stored
                        .Where(c => c.Time >= start && c.Time <= end)
                        .GroupBy(c => c.Time)
                        .OrderBy(g => g.Key)
                        .Select(g => new DataSamplesCommentTime
                        {
                            Time = g.Key,
                            Comments = g.Select(c => new DataSamplesComment { Category = c.Comment.Category, Comment = c.Comment.Comment, UpdatedDateTime = c.Comment.UpdatedDateTime }).ToList()
                        })
                        .ToList();
                }
            }
            return Task.FromResult(new DataSamplesComments { Times = result });
        }

        public Task AddAsync(TimeSeriesDataContainer container, TimeSeriesBase timeSeries, DataSamplesCommentCreation comment)
        {
            ArgumentNullException.ThrowIfNull(timeSeries);
            ArgumentNullException.ThrowIfNull(comment);
            var stored = comments.GetOrAdd(Key(container, timeSeries), _ => new List<(DateTime Time, DataSamplesComment Comment)>());
            var now = DateTime.UtcNow;
            lock (stored)
            {
                foreach (var time in comment.Times ?? Array.Empty<DateTime>())
                {
                    stored.Add((TimeSeriesBase.ToUtc(time), new DataSamplesComment { Category = comment.Category, Comment = comment.Comment, UpdatedDateTime = now }));
                }
            }
            return Task.CompletedTask;
        }

        private static (int ContainerId, Guid TimeSeriesId) Key(TimeSeriesDataContainer container, TimeSeriesBase timeSeries)
        {
            return (container?.Id ?? 0, timeSeries.Id);
        }
    }
}
