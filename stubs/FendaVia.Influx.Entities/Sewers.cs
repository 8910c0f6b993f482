// Stand-in for the platform's sewer entity and the parts of its longitudinal profile (conduit
// sections, gates, annotations); plain data classes filled from the entities file.
using FendaVia.Em2s;

namespace FendaVia.Influx.Entities
{
    public class Sewer : EntityBase
    {
        // Whether the profile shows the ground line above the conduits.
        public bool DisplayGround { get; set; }

        // Sections from upstream to downstream.
        public SewerConduit[] Conduits { get; set; } = Array.Empty<SewerConduit>();

        public SewerGate[] Gates { get; set; } = Array.Empty<SewerGate>();

        public SewerAnnotation[] Annotations { get; set; } = Array.Empty<SewerAnnotation>();
    }

    // One conduit section; distances in m from the start of the sewer, levels in m.
    public class SewerConduit
    {
        public string Name { get; set; }

        public double StartDistance { get; set; }

        public double EndDistance { get; set; }

        public double StartInvertLevel { get; set; }

        public double EndInvertLevel { get; set; }

        public double Height { get; set; }

        public double? StartGroundLevel { get; set; }

        public double? EndGroundLevel { get; set; }

        // Id of the series that measures the water level in the section (null when none).
        public Guid? WaterLevelTimeSeriesId { get; set; }

        // Water level at the profile's time, set when the profile is built (null when unknown).
        public double? WaterLevel { get; set; }
    }

    public class SewerGate
    {
        public string Name { get; set; }

        public double Distance { get; set; }

        public double SillLevel { get; set; }

        public double Height { get; set; }

        // Id of the series that gives the gate opening (null when none).
        public Guid? OpeningTimeSeriesId { get; set; }

        // Opening at the profile's time, set when the profile is built (null when unknown).
        public double? Opening { get; set; }
    }

    public class SewerAnnotation
    {
        public string Text { get; set; }

        public double Distance { get; set; }

        public double? Level { get; set; }
    }
}
