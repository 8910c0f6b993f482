/*
 * Mutable data holder for a configuration version. It carries identity and text, a validity period
 * with an optional end, status flags, times of the last change, auto-configuration and validation,
 * and a flag asking for all entities to be resaved.
 */
using System;

namespace FendaVia.Influx.WebApi.Configuration
{
    public class InfluxConfigurationVersion
    {
        public InfluxConfigurationVersion()
        {
        }

        public int Id { get; set; }

        public bool IsNew { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public bool IsLinkedToSimulations { get; set; }

        public bool IsClosed { get; set; }

        public DateTime LastChangesTime { get; set; }

        public DateTime LastAutoConfigurationTime { get; set; }

        public DateTime? LastValidationTime { get; set; }

        public bool SaveAllEntitiesRequired { get; set; }
    }
}
