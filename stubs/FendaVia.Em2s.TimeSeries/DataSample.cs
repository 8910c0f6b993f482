// Stand-in for the platform's time series sample types (in-memory): samples, per-status records, builder and
// the small status/quality enums.
using Newtonsoft.Json;

namespace FendaVia.Em2s.TimeSeries
{
    public enum DataSampleStatus
    {
        Raw,
        Reconstructed,
        Estimated,
        User
    }

    public enum DataSampleQuality
    {
        Unknown
    }

    public enum DataSampleValidityStatus
    {
        Valid
    }

    public interface IDataSample
    {
    }

    public interface IDataSample<T> : IDataSample
    {
        DataSampleBuilder<T> Create();
    }

    public class DataSample : IDataSample
    {
        public DateTime Time { get; set; }

        public DateTime UpdatedTime { get; set; }

        public bool IsValid { get; set; }

        public bool IsMissing { get; set; }

        public DataSampleStatus Status { get; set; }
    }

    public class DataSample<T> : DataSample, IDataSample<T>
    {
        public T Value { get; set; }

        // The records kept per status at this time (filled when the query asks for them).
        [JsonIgnore]
        public DataSampleRecordCollection<T> RecordByStatus { get; } = new DataSampleRecordCollection<T>();

        public bool IsNotMissing()
        {
            return !IsMissing;
        }

        public bool IsValidAndNotMissing()
        {
            return IsValid && !IsMissing;
        }

        public bool IsInvalidOrMissing()
        {
            return !IsValid || IsMissing;
        }

        public DataSampleBuilder<T> Create()
        {
            return new DataSampleBuilder<T>(this);
        }

        internal DataSample<T> Copy(bool includeRecords)
        {
            var copy = new DataSample<T>
            {
                Time = Time,
                UpdatedTime = UpdatedTime,
                IsValid = IsValid,
                IsMissing = IsMissing,
                Status = Status,
                Value = Value
            };
            if (includeRecords)
            {
                // A read sample carries the records of the other statuses only (the versions it replaced or
                // that replaced it), so a raw sample holds no second raw record.
                copy.RecordByStatus.CopyFrom(RecordByStatus, Status);
            }
            return copy;
        }

        internal DataSampleRecord<T> ToRecord()
        {
            return new DataSampleRecord<T>(Time, Status, Value, IsValid, IsMissing, UpdatedTime);
        }

        // Sets the sample's own fields from its highest-ranked record.
        internal void ApplyTopRecord()
        {
            var top = RecordByStatus.Top;
            if (top == null)
            {
                return;
            }
            Value = top.Value;
            IsValid = top.IsValid;
            IsMissing = top.IsMissing;
            Status = top.Status;
            UpdatedTime = top.UpdatedTime;
        }
    }

    // One stored version of a sample (the raw value, a reconstruction, an estimate or a user correction).
    public class DataSampleRecord<T> : IDataSample<T>
    {
        internal DataSampleRecord(DateTime time, DataSampleStatus status, T value, bool isValid, bool isMissing, DateTime updatedTime)
        {
            Time = time;
            Status = status;
            Value = value;
            IsValid = isValid;
            IsMissing = isMissing;
            UpdatedTime = updatedTime;
        }

        public T Value { get; }

        public bool IsValid { get; }

        public bool IsMissing { get; }

        internal DateTime Time { get; }

        internal DataSampleStatus Status { get; }

        internal DateTime UpdatedTime { get; }

        public DataSampleBuilder<T> Create()
        {
            return new DataSampleBuilder<T>(ToDataSample());
        }

        internal DataSample<T> ToDataSample()
        {
            return new DataSample<T>
            {
                Time = Time,
                UpdatedTime = UpdatedTime,
                Status = Status,
                Value = Value,
                IsValid = IsValid,
                IsMissing = IsMissing
            };
        }
    }

    public class DataSampleRecordCollection<T>
    {
        private readonly Dictionary<DataSampleStatus, DataSampleRecord<T>> records = new Dictionary<DataSampleStatus, DataSampleRecord<T>>();

        // A status with no record reads as a missing record.
        public DataSampleRecord<T> this[DataSampleStatus status]
        {
            get
            {
                return records.TryGetValue(status, out var record)
                    ? record
                    : new DataSampleRecord<T>(default, status, default, false, true, default);
            }
        }

        public bool Contains(DataSampleStatus status)
        {
            return records.ContainsKey(status);
        }

        internal int Count => records.Count;

        // User corrections rank above reconstructions, which rank above estimates, which rank above raw values.
        internal DataSampleRecord<T> Top => records.Values.OrderByDescending(r => Rank(r.Status)).FirstOrDefault();

        internal void Set(DataSampleRecord<T> record)
        {
            records[record.Status] = record;
        }

        internal void CopyFrom(DataSampleRecordCollection<T> other, DataSampleStatus? except = null)
        {
            foreach (var record in other.records.Values.Where(r => r.Status != except))
            {
                records[record.Status] = record;
            }
        }

        private static int Rank(DataSampleStatus status)
        {
            switch (status)
            {
                case DataSampleStatus.User:
                    return 3;
                case DataSampleStatus.Reconstructed:
                    return 2;
                case DataSampleStatus.Estimated:
                    return 1;
                default:
                    return 0;
            }
        }
    }

    public class DataSampleBuilder<T>
    {
        private readonly DataSample<T> sample;

        public DataSampleBuilder(DateTime time, T value)
        {
            sample = new DataSample<T>
            {
                Time = time,
                UpdatedTime = DateTime.UtcNow,
                Value = value,
                IsValid = true,
                IsMissing = false,
                Status = DataSampleStatus.Raw
            };
        }

        public DataSampleBuilder(DataSample<T> sample)
        {
            this.sample = sample.Copy(true);
        }

        public DataSampleBuilder<T> WithValue(T value)
        {
            sample.Value = value;
            sample.IsMissing = false;
            sample.UpdatedTime = DateTime.UtcNow;
            return this;
        }

        public DataSampleBuilder<T> WithValidity(bool isValid)
        {
            sample.IsValid = isValid;
            sample.UpdatedTime = DateTime.UtcNow;
            return this;
        }

        public DataSampleBuilder<T> WithStatus(DataSampleStatus status)
        {
            sample.Status = status;
            sample.UpdatedTime = DateTime.UtcNow;
            return this;
        }

        public DataSample<T> Build()
        {
            return sample.Copy(true);
        }
    }

    public static class DataSampleHelper
    {
        public static DataSample<T> CreateRaw<T>(DateTime time, T value)
        {
            return new DataSampleBuilder<T>(time, value).Build();
        }
    }
}
