/*
 * Exposes a versioned public read API under api/public/v1.0. Every data route first checks the API
 * key in the URL against the PublicApiKey entities in the execution entity store. It then parses
 * start and end times, resolves entities or time series by their Mnemonic tag, and maps the
 * results into the Api* and PublicApiDoubleDataSample shapes. Scalar samples come straight from a
 * time series, entity queries go through ClientDataLoader and the indicator manager, and events
 * come from the event manager. The doc route returns the embedded Markdown documentation without a
 * key check.
 */
namespace FendaVia.Influx.WebApi.Public
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using Microsoft.AspNetCore.Mvc;
    using FendaVia.Em2s;
    using FendaVia.Em2s.Logging;
    using FendaVia.Em2s.TimeSeries;
    using FendaVia.Influx.Client;
    using FendaVia.Influx.DataServices;
    using FendaVia.Influx.Events;
    using FendaVia.Influx.Execution;
    using FendaVia.Influx.Indicators;
    using FendaVia.Influx.Modeling;
    using FendaVia.Influx.Modeling.Catchment;
    using FendaVia.Influx.Modeling.Processes;
    using FendaVia.Influx.TimeSeries;
    using FendaVia.Influx.Users;

    [Route("api/public/v1.0")]
    [NewtonsoftJsonConvention]
    [ApiExplorerSettings(GroupName = "v1")]
    public class PublicDataController : ControllerBase
    {
        private static readonly TraceSource TraceSource = Consts.CreateTraceSource();
        /// <summary>
        /// XML namespace shared by the Api* data contracts of this public API.
        /// </summary>
        public const string DataContractNamespace = "http://schemas.lordetro.com/aquadvanced/public/1.0.0";

        private readonly IExecutionEntityStore entityStore;
        private readonly IEventManager eventManager;
        private readonly IIndicatorManager indicatorManager;

        /// <summary>
        /// Converter passed to ClientDataLoader when entity queries load aggregated samples.
        /// </summary>
        private readonly IExtendedFormattedDataSampleConverter dataSampleConverter;
  
        
        public PublicDataController(IExecutionEntityStore entityStore,IEventManager eventManager,IIndicatorManager indicatorManager, IExtendedFormattedDataSampleConverter dataSampleConverter)
        {
            this.entityStore = entityStore;
            this.eventManager = eventManager;
            this.indicatorManager = indicatorManager;
            this.dataSampleConverter = dataSampleConverter;
        }

        [HttpGet]
        [Route("doc")]
        public FileResult GetDoc()
        {
            // The documentation text comes from resources and is served as a downloaded readme.md
            // with the text/markdown content type.
            byte[] nativedata = Encoding.ASCII.GetBytes(WepApiResources.PublicAPIDocumentation);

            return File(nativedata, "text/markdown", "readme.md");
        }

        [HttpGet]
        [Route("{apikey}/scalardata/{timeSeriesTag}")]
        public PublicApiDoubleDataSample[] GetScalarDoubleDataSamples(string apikey, string timeSeriesTag, string start, string end, string type)
        {
            ValidateWebApiKey(apikey);
            // The tag must match exactly one ScalarTimeSeries entity; otherwise GetEntityByTag
            // throws before the times are parsed.
            var timeserie = this.GetScalarTimeSeriesByTag(timeSeriesTag);

            var startTime = WebServiceValidationHelper.ParseDateTime(start, "startTime");
            var endTime = WebServiceValidationHelper.ParseDateTime(end, "endTime");

            var requestedType = ParseDataSamplesQueryType(type);
            DataSample<double>[] dataSamples = null;

            // Only Observed (also the default for an empty type) and Best load samples. Every
            // other parsed type reaches the default branch and raises NotSupportedException.
            switch (requestedType)

            {
                case DataSamplesTypes.Observed:
                    dataSamples = timeserie.GetDataSamples(startTime, endTime);
                    break;
                case DataSamplesTypes.Best:
                    dataSamples = timeserie.GetBestDataSamples(startTime, endTime);
                    break;
                default:
                    throw new NotSupportedException(StringHelper.FormatInvariantCulture(WepApiResources.DataQueryTypeIsNotSupported, type));
            }

            // Each DataSample<double> becomes one public sample, with Value left null when the
            // sample is missing.
            return (from d in dataSamples select new PublicApiDoubleDataSample(d)).ToArray();
        }


        /// <summary>
        /// Each query in the body adds one ApiEntity to the result, in request order. An unknown
        /// tag, an unknown time series name or an unsupported aggregation aborts the whole request
        /// with an exception.
        /// </summary>
        [HttpPost]
        [Route("{apikey}/entities")]
        public ApiEntity[] GetEntitiesWithScalarData(string apikey, string start, string end, [FromBody]ApiQueryEntity[] queries)
        {
            ValidateWebApiKey(apikey);
            var startTime = WebServiceValidationHelper.ParseDateTime(start, "start");
            var endTime = WebServiceValidationHelper.ParseDateTime(end, "end");

            var result = new System.Collections.Generic.List<ApiEntity>();

            foreach (var query in queries)
            {
                var entity = this.GetEntityByTag<InfluxEntity>(query.EntityTagName);
                var applicableTimeSeries = new System.Collections.Generic.List<ApiTimeSeries>();

                var applicableIndicators = new System.Collections.Generic.List<ApiInstantIndicatorValue>();

                // A null TimeSeries or Indicators list is skipped, so a query can ask for only one
                // of the two.
                if (query.TimeSeries != null)
                {
                    foreach (var timeSerie in query.TimeSeries)
                    {
                        var scalarTimeSerie = entity.GetScalarTimeSeriesByPropertyName(timeSerie.TimeSeriesName);
                        if (scalarTimeSerie == null)
                        {
                            throw new InvalidOperationException("Invalid timeseries " + timeSerie.TimeSeriesName + " for entity " + entity.Name);
                        }

                        // The aggregation period is twice the requested window. For example, a
                        // 6-hour window from 00:00 to 06:00 gives a 12-hour period, longer than
                        // the window itself.
                        var clientRequest = new ClientDataSampleQuery(startTime, endTime, endTime)
                        {
                            Aggregation = this.GetAggregationFunction(timeSerie.Aggregation),
                            AggregationPeriod =  TimeSpan.FromSeconds((endTime-startTime).TotalSeconds*2)
                       };
                        
                       var clientDataSamples = ClientDataLoader.GetDataSamples(clientRequest, scalarTimeSerie, dataSampleConverter, true);

                        var clientData = (from d in clientDataSamples select new PublicApiDoubleDataSample(d)).ToArray();

                        // The requested property name, not the series' own tag, is stored as
                        // TagName.
                        applicableTimeSeries.Add(new ApiTimeSeries(scalarTimeSerie, timeSerie.TimeSeriesName, clientData));

                    }
                }

                if (query.Indicators != null)
                {
                    var indicatorManager = this.indicatorManager;
                    foreach (var indicatorName in query.Indicators)
                    {
                        // Indicators are looked up by the entity's runtime type and the requested
                        // name.
                        var indicator = indicatorManager.GetIndicator(entity.GetType(), indicatorName);

                        // Instant indicators produce named values, which are listed under
                        // Indicators. Any other indicator is cast to ScalarIndicator and added as
                        // an extra time series, so an indicator of a different kind would make the
                        // cast throw.
                        if (indicator is InstantIndicator)
                        {
                            var data = indicatorManager.GetInstantIndicatorData(indicator.Name, entity.Id, startTime, endTime);
                            applicableIndicators.AddRange(data.Select((d) => new ApiInstantIndicatorValue(indicator.Name, d)));
                        }
                        else
                        {
                            var data = indicatorManager.GetScalarIndicatorData(indicator.Name, entity.Id, startTime, endTime);
                            var clientData = (from d in data select new PublicApiDoubleDataSample(d)).ToArray();

                            applicableTimeSeries.Add(new ApiTimeSeries((ScalarIndicator)indicator, clientData));
                        }
                    }
                }

                var newElement = new ApiEntity(entity);
                // When a list is empty, TimeSeries or Indicators stays null rather than being set
                // to an empty array.
                if (applicableTimeSeries.Count > 0)
                {
                    newElement.TimeSeries = applicableTimeSeries.ToArray();
                }

                if (applicableIndicators.Count > 0)
                {
                    newElement.Indicators = applicableIndicators.ToArray();
                }

                result.Add(newElement);
            }
            return result.ToArray();
        }




        [HttpGet]
        [Route("{apikey}/events")]
        public ApiEvent[] GetEvents(string apikey, string start, string end)
        {
            ValidateWebApiKey(apikey);
            var startTime = WebServiceValidationHelper.ParseDateTime(start, "startTime");
            var endTime = WebServiceValidationHelper.ParseDateTime(end, "endTime");


            // The query covers the parsed time range and the New, Over and Closed statuses; how
            // events are matched to the range is decided by the event manager.
            var query = new EventQuery
            {
                StartTime = startTime,
                EndTime = endTime,
            };
            query.Status.Add(EventStatus.New);
            query.Status.Add(EventStatus.Over);
            query.Status.Add(EventStatus.Closed);

            return (from e in this.eventManager.Get(query) select new ApiEvent(e)).ToArray();
        }


        #region Private

        /// <summary>
        /// Accepts a key only when exactly one PublicApiKey entity matches it under an
        /// invariant-culture comparison. No match throws ArgumentException, and two matching
        /// entities make SingleOrDefault throw InvalidOperationException.
        /// </summary>
        private void ValidateWebApiKey(string apiKey)
        {
            if (this.entityStore.Entities.OfType<PublicApiKey>().SingleOrDefault((e) => e.ApiKey.Equals(apiKey, StringComparison.InvariantCulture)) == null)
            {
                throw new ArgumentException("Invalid API Key", nameof(apiKey));
            }
        }
        private T GetEntityByTag<T>(string tagName) where T : EntityBase
        {
            // The Mnemonic filter runs before the type filter, so entities of other types that
            // share the tag are ignored. Zero matches and more than one match each throw
            // InvalidOperationException with a resource message.
            var entities = entityStore.Entities.Where((e) => e.Mnemonic == tagName).OfType<T>().ToList();

            if (entities.Count == 0)
            {
                throw new InvalidOperationException(StringHelper.FormatInvariantCulture(WepApiResources.EntityNotFound, tagName));
            }

            if (entities.Count > 1)
            {
                throw new InvalidOperationException(StringHelper.FormatInvariantCulture(WepApiResources.MultipleEntitiesFoundWithTag, tagName));
            }

            return entities[0];
        }

        /// <summary>
        /// Time series are resolved as entities, so the same uniqueness rule on tags applies.
        /// </summary>
        private ScalarTimeSeries GetScalarTimeSeriesByTag(string timeSeriesTag)
        {
            return this.GetEntityByTag<ScalarTimeSeries>(timeSeriesTag);
        }

        private DataSamplesTypes ParseDataSamplesQueryType(string type)
        {
            // A null, empty or whitespace type defaults to Observed. Names are matched
            // case-insensitively, and anything unknown throws NotSupportedException.
            var result = DataSamplesTypes.Observed;
            if (!string.IsNullOrWhiteSpace(type))
            {
                if (type.Equals("Observed", StringComparison.OrdinalIgnoreCase))
                {
                    result = DataSamplesTypes.Observed;
                }
                else if (type.Equals("Best", StringComparison.OrdinalIgnoreCase))
                {
                    result = DataSamplesTypes.Best;
                }
                else if (type.Equals("LastForecast", StringComparison.OrdinalIgnoreCase))
                {
                    result = DataSamplesTypes.LastForecast;
                }
                else
                {
                    throw new NotSupportedException(StringHelper.FormatInvariantCulture(WepApiResources.DataQueryTypeIsNotSupported, type));
                }
            }

            return result;
        }

        private AggregationFunction GetAggregationFunction(string aggregationMethod)
        {
            // A missing aggregation defaults to Last. Sum, Min, Max and Avg match
            // case-insensitively, with Avg mapping to Average, and any other text throws
            // NotSupportedException using the data-query-type resource message.
            if (string.IsNullOrWhiteSpace(aggregationMethod))
            {
                return AggregationFunction.Last;
            }
            else if (aggregationMethod.Equals("Sum", StringComparison.OrdinalIgnoreCase))
            {
                return AggregationFunction.Sum;
            }
            else if (aggregationMethod.Equals("Min", StringComparison.OrdinalIgnoreCase))
            {
                return AggregationFunction.Min;
            }
            else if (aggregationMethod.Equals("Max", StringComparison.OrdinalIgnoreCase))
            {
                return AggregationFunction.Max;
            }
            else if (aggregationMethod.Equals("Avg", StringComparison.OrdinalIgnoreCase))
            {
                return AggregationFunction.Average;
            }
            else
            {
                throw new NotSupportedException(StringHelper.FormatInvariantCulture(WepApiResources.DataQueryTypeIsNotSupported, aggregationMethod));
            }
        }

        #endregion
    }
}
