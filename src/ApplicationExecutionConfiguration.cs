/*
 * Builds the execution settings sent to the client: the time-slider steps, navigation limit and
 * display flags taken from the stored GUI settings, plus the time window of either the live run or
 * an offline simulation. CreateFromCurrent reads the entity store's GuiSettings singleton and its
 * offline-simulation service, then branches on whether the given simulation is online.
 * CreateDefault gives a minimal live window ending at the current second. An empty store or a null
 * simulation yields an object with every member at its default value.
 */
using System;
using System.Runtime.Serialization;

using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Influx.ApplicationConfiguration;
using FendaVia.Influx.Execution;
using FendaVia.Influx.OfflineSimulation;

namespace FendaVia.Influx.WebApi
{
    /// <summary>
    /// This class represents execution configuration of the current application
    /// </summary>
    public class ApplicationExecutionConfiguration
    {
        /// <summary>
        /// Indicates wether is represents an offline simulation or the reel time
        /// </summary>
        [DataMember]
        public bool IsOfflineSimulation { get; set; }

        [DataMember]
        public DateTime SimulationStartTime { get; set; }

        [DataMember]
        public DateTime? SimulationEndTime { get; set; }

        /// <summary>
        /// Name of the simulation. Only present in offline simulation
        /// </summary>
        [DataMember]
        public string? SimulationName { get; set; }

        [DataMember]
        public DateTime CurrentTime { get; set; }

        [DataMember]
        public TimeSpan NavigationFutureMaximumOffset { get; set; }

        [DataMember]
        public TimeSpan TimeSliderSmallChange { get; set; }

        [DataMember]
        public TimeSpan TimeSliderLargeChange { get; set; }

        [DataMember]
        public TimeSpan TimeSliderHugeChange { get; set; }

        [DataMember]
        public bool DisplayAsClosingPercentage { get; set; }

        [DataMember]
        public bool DisplayPositionDataOnValveScheme { get; set; }

        [DataMember]
        public bool EnableChartWindow { get; set; }

        [DataMember]
        public string? OperatingModeColorScaleIdentifier { get; set; }

        [DataMember]
        public bool DisplayCurrentValueInLegend { get; set; }

        [DataMember]
        public string? OfflineSimulationUrl { get; set; }

        [DataMember]
        public string? TimeZone { get; set; }

        /// <summary>
        /// Create execution configuration model based on last simulation present in database
        /// </summary>
        /// <param name="entityStore"></param>
        /// <returns></returns>
        public static ApplicationExecutionConfiguration CreateFromCurrent(IEntityStore entityStore, InfluxExecutionSimulation simulation, InfluxApplicationInstanceConfiguration influxApplicationInstanceConfiguration)
        {
            // This guard returns a bare instance, so the DateTime members are DateTime.MinValue,
            // the TimeSpans are zero and the flags are false, and the GuiSettings singleton is not
            // read.
            if (entityStore.Entities.Count == 0 || simulation == null)
            {
                return new ApplicationExecutionConfiguration();
            }

            var result = new ApplicationExecutionConfiguration();

            // The instant is captured once, so CurrentTime and the live start time derive from the
            // same moment.
            DateTime utcNow = DateTimeHelper.UtcNowInSeconds;
            var guiSettings = entityStore.GetSingleton<GuiSettings>();
            result.TimeSliderHugeChange = guiSettings.TimeSliderHugeChange;
            result.TimeSliderLargeChange = guiSettings.TimeSliderLargeChange;
            result.TimeSliderSmallChange = guiSettings.TimeSliderSmallChange;
            // CurrentTime is aligned on the small slider step, so TimeSliderSmallChange must be
            // assigned before this line.
            result.CurrentTime = utcNow.Round(result.TimeSliderSmallChange);
            result.NavigationFutureMaximumOffset = guiSettings.NavigationFutureMaximumOffset;
            result.DisplayAsClosingPercentage = guiSettings.DisplayAsClosingPercentage;
            // Null when no operating-mode colour scale is set in the GUI settings.
            result.OperatingModeColorScaleIdentifier = guiSettings.OperatingModeColorScale?.ColorIdentifier;
            result.DisplayPositionDataOnValveScheme = guiSettings.DisplayPositionDataOnValveScheme;

            IOfflineSimulationConfigurationManager offlineSimulationSettingsManager = entityStore.GetService<IOfflineSimulationConfigurationManager>();
            result.OfflineSimulationUrl = offlineSimulationSettingsManager.GetOfflineSimulationUrl();

            result.EnableChartWindow = influxApplicationInstanceConfiguration.EnableChartWindow;

            result.DisplayCurrentValueInLegend = guiSettings.DisplayCurrentValueInLegend;

            // A live run gets a fixed five-year look-back window with no end time and keeps the
            // rounded current time.
            if (simulation.IsOnline)
            {
                result.IsOfflineSimulation = false;
                result.SimulationStartTime = utcNow.AddYears(-5);
            }
            else
            {
                result.IsOfflineSimulation = true;
                result.SimulationStartTime = simulation.StartTime;
                result.SimulationEndTime = simulation.EndTime;
                result.SimulationName = simulation.Name;

                // An offline simulation opens at its end, replacing the rounded current time set
                // above.
                result.CurrentTime = simulation.EndTime;
            }

            return result;
        }
        /// <summary>
        /// A minimal live configuration spans from one second before now up to now, and its slider
        /// steps and offsets stay zero.
        /// </summary>
        public static ApplicationExecutionConfiguration CreateDefault()
        {
            return new ApplicationExecutionConfiguration
            {
                CurrentTime = DateTimeHelper.UtcNowInSeconds,
                SimulationStartTime = DateTimeHelper.UtcNowInSeconds.AddSeconds(-1),
                SimulationEndTime = DateTimeHelper.UtcNowInSeconds,
                IsOfflineSimulation = false
            };
        }
    }
}
