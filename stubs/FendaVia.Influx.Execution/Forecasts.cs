// Stand-in for the platform's forecast repositories (SQL in the platform): forecasts are kept on the series object
// (TimeSeriesBase<T>.Forecasts) whatever their value type, so both repositories delete from there. Forecasts are
// not kept per data container here, so the container ids do not narrow the deletion.
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;

namespace FendaVia.Influx.Execution
{
    public interface IInfluxForecastsSqlRepository
    {
        Task DeleteForecastsAsync(ForecastDeletionCriteria criteria, TimeSeriesBase timeSeries, IReadOnlyList<int> dataContainerIds, CancellationToken cancellationToken = default);
    }

    public interface IInfluxForecastsSqlRepositoryFactory
    {
        IInfluxForecastsSqlRepository DoubleForecastsSqlRepository { get; }

        IInfluxForecastsSqlRepository BinaryForecastsSqlRepository { get; }
    }

    public class InMemoryForecastsRepositoryFactory : IInfluxForecastsSqlRepositoryFactory
    {
        private static readonly IInfluxForecastsSqlRepository Repository = new InMemoryForecastsRepository();

        public IInfluxForecastsSqlRepository DoubleForecastsSqlRepository => Repository;

        public IInfluxForecastsSqlRepository BinaryForecastsSqlRepository => Repository;

        private sealed class InMemoryForecastsRepository : IInfluxForecastsSqlRepository
        {
            // Removes the series' forecasts that the criteria select (issued at or before DeletionTime).
            public Task DeleteForecastsAsync(ForecastDeletionCriteria criteria, TimeSeriesBase timeSeries, IReadOnlyList<int> dataContainerIds, CancellationToken cancellationToken = default)
            {
                if (criteria == null)
                {
                    throw new ArgumentNullException(nameof(criteria));
                }

                if (timeSeries == null)
                {
                    throw new ArgumentNullException(nameof(timeSeries));
                }

                cancellationToken.ThrowIfCancellationRequested();
                timeSeries.DeleteForecasts(criteria);
                return Task.CompletedTask;
            }
        }
    }
}
