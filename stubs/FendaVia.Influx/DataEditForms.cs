// Stand-in for the platform's data-entry forms: a form holds groups of items, each item edits one or more time
// series. Filled from the entities file; series are entity references (ids in the file).
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx
{
    public class DataEditForm : Entity
    {
        public bool IsTypeColumnHidden { get; set; }

        public IEnumerable<DataEditFormGroup> Groups { get; set; } = new List<DataEditFormGroup>();
    }

    public class DataEditFormGroup
    {
        public string Name { get; set; }

        public IEnumerable<DataEditFormItem> Items { get; set; } = new List<DataEditFormItem>();
    }

    // An item edits its series (the parameters). Optional parts, all from the entities file:
    // - TypeName: the label of the item's parameters;
    // - Impacts: for a parameter series, the series it impacts and the value that series has while the parameter
    //   is the current one;
    // - ConditionTimeSeries / ConditionValue: the item's value condition, fulfilled at a time when the condition
    //   series' last valid sample at or before that time equals ConditionValue (any valid sample when no value is
    //   given); an item with no condition series always fulfils it;
    // - Min / Max: the limits of the entered values, in the series' storage unit.
    public class DataEditFormItem
    {
        public string TypeName { get; set; }

        public List<TimeSeriesBase> TimeSeries { get; set; } = new List<TimeSeriesBase>();

        public List<DataEditFormItemImpact> Impacts { get; set; } = new List<DataEditFormItemImpact>();

        public ScalarTimeSeries ConditionTimeSeries { get; set; }

        public double? ConditionValue { get; set; }

        public double? Min { get; set; }

        public double? Max { get; set; }

        public IEnumerable<TimeSeriesBase> GetTimeSeries()
        {
            return (TimeSeries ?? new List<TimeSeriesBase>()).Where(timeSeries => timeSeries != null).ToList();
        }

        public IEnumerable<(ScalarTimeSeries TimeSeries, double? Value)> GetImpactedTimeSeriesAndValues(TimeSeriesBase timeSeries)
        {
            if (timeSeries == null || Impacts == null)
            {
                return Array.Empty<(ScalarTimeSeries, double?)>();
            }

            return Impacts
                .Where(impact => impact?.ImpactedTimeSeries != null && impact.TimeSeries != null && impact.TimeSeries.Id == timeSeries.Id)
                .Select(impact => (impact.ImpactedTimeSeries, impact.Value))
                .ToList();
        }

        public bool IsConditionFullfilled(DateTime time)
        {
            if (ConditionTimeSeries == null)
            {
                return true;
            }

            var sample = ConditionTimeSeries.GetLastSampleAtOrBefore(time, null);
            if (sample == null || !sample.IsValidAndNotMissing())
            {
                return false;
            }

            return !ConditionValue.HasValue || sample.Value.Equals(ConditionValue.Value);
        }

        public string GetTypeName()
        {
            return TypeName;
        }
    }

    public class DataEditFormItemImpact
    {
        // The parameter series of the item.
        public TimeSeriesBase TimeSeries { get; set; }

        // The series impacted while that parameter is the current one.
        public ScalarTimeSeries ImpactedTimeSeries { get; set; }

        // The value the impacted series then has (storage unit); null ends the list of impacts for the parameter.
        public double? Value { get; set; }
    }
}
