// Stand-in for the platform's sewer longitudinal profile service: builds the profile of a sewer entity at a
// time from its conduits, gates and annotations, with water levels and gate openings read from their series.
using System.Runtime.Serialization;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.Sewer
{
    // The profile the service returns (the same data contract as the module's own SewerProfile).
    [DataContract(Namespace = "http://schemas.vendor.example/influx/web/1.0.0")]
    public class SewerProfile
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "displayGround")]
        public bool DisplayGround { get; set; }

        [DataMember(Name = "sections")]
        public SewerConduit[] Sections { get; set; }

        [DataMember(Name = "gates")]
        public SewerGate[] Gates { get; set; }

        [DataMember(Name = "annotations")]
        public SewerAnnotation[] Annotations { get; set; }
    }

    public interface ISewerLongitudinalProfileService
    {
        SewerProfile GetSewerProfile(FendaVia.Influx.Entities.Sewer sewer, DateTime time);
    }

    public class SewerLongitudinalProfileService : ISewerLongitudinalProfileService
    {
        private readonly IExecutionEntityStore entityStore;

        public SewerLongitudinalProfileService(IExecutionEntityStore entityStore)
        {
            this.entityStore = entityStore;
        }

        // Copies of the sewer's parts (the entity is not changed), each section with the water level and each
        // gate with the opening of the last valid sample at or before the time (null without one).
        public SewerProfile GetSewerProfile(FendaVia.Influx.Entities.Sewer sewer, DateTime time)
        {
            if (sewer == null)
            {
                throw new ArgumentNullException(nameof(sewer));
            }

            var sections = (sewer.Conduits ?? Array.Empty<SewerConduit>())
                .Where(c => c != null)
                .OrderBy(c => c.StartDistance)
                .Select(c => new SewerConduit
                {
                    Name = c.Name,
                    StartDistance = c.StartDistance,
                    EndDistance = c.EndDistance,
                    StartInvertLevel = c.StartInvertLevel,
                    EndInvertLevel = c.EndInvertLevel,
                    Height = c.Height,
                    StartGroundLevel = c.StartGroundLevel,
                    EndGroundLevel = c.EndGroundLevel,
                    WaterLevelTimeSeriesId = c.WaterLevelTimeSeriesId,
                    WaterLevel = GetValueAt(c.WaterLevelTimeSeriesId, time)
                })
                .ToArray();

            var gates = (sewer.Gates ?? Array.Empty<SewerGate>())
                .Where(g => g != null)
                .OrderBy(g => g.Distance)
                .Select(g => new SewerGate
                {
                    Name = g.Name,
                    Distance = g.Distance,
                    SillLevel = g.SillLevel,
                    Height = g.Height,
                    OpeningTimeSeriesId = g.OpeningTimeSeriesId,
                    Opening = GetValueAt(g.OpeningTimeSeriesId, time)
                })
                .ToArray();

            var annotations = (sewer.Annotations ?? Array.Empty<SewerAnnotation>())
                .Where(a => a != null)
                .OrderBy(a => a.Distance)
                .Select(a => new SewerAnnotation { Text = a.Text, Distance = a.Distance, Level = a.Level })
                .ToArray();

            return new SewerProfile
            {
                Name = sewer.Name,
                DisplayGround = sewer.DisplayGround,
                Sections = sections,
                Gates = gates,
                Annotations = annotations
            };
        }

        private double? GetValueAt(Guid? timeSeriesId, DateTime time)
        {
            if (!timeSeriesId.HasValue || entityStore.GetEntityIfExists(timeSeriesId.Value) is not ScalarTimeSeries timeSeries)
            {
                return null;
            }

            var sample = timeSeries.GetDataSamples(DateTime.MinValue, time)
                .Where(s => s != null && s.IsValidAndNotMissing())
                .OrderBy(s => s.Time)
                .LastOrDefault();
            return sample?.Value;
        }
    }
}
