/*
 * Carries one editable scalar sample between the server and the edit grid. It can be built from a
 * stored DataSample, where the edit status is derived from the sample's status and per-status
 * records, or from a client sample, where only the validity flag is mapped. Values from stored
 * samples are converted and formatted for the quantity's display unit.
 */
using System;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;

namespace FendaVia.Influx.WebApi.DataEdit
{
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class DataEditSample
    {
        /// <summary>
        /// Stored samples start as Valid or Invalid. User samples are then refined from their
        /// earlier records, and Reconstructed samples that have a non-missing Raw record become
        /// AutoCorrected.
        /// </summary>
        public DataEditSample(DataSample<double> sample, Quantity quantity)
        {
            Time = sample.Time;
            UpdatedTime = sample.UpdatedTime;
            Value = new ClientFormattedDoubleValue(quantity.ConvertAndFormatToDisplayUnit(sample));
            ValidityStatus = sample.IsValid ? DataEditSampleStatus.Valid : DataEditSampleStatus.Invalid;
            if (sample.Status == DataSampleStatus.User)
            {
                InitializeFromUserSample(sample);
                return;
            }
            if (sample.Status == DataSampleStatus.Reconstructed && !sample.RecordByStatus[DataSampleStatus.Raw].IsMissing)
                ValidityStatus = DataEditSampleStatus.AutoCorrected;
        }

        public DataEditSample(ClientDoubleDataSample dataSample)
        {
            Time = dataSample.Time;
            UpdatedTime = dataSample.ArrivalTime;
            Value = dataSample.Value;
            // Any client validity other than MissingOrInvalid maps to Valid.
            ValidityStatus = dataSample.Validity != ClientDataSampleValidity.MissingOrInvalid ? DataEditSampleStatus.Valid : DataEditSampleStatus.Invalid;
        }

        internal DataEditSample()
        {

        }
        [DataMember]
        public DateTime Time { get; set; }

        [DataMember]
        public DateTime UpdatedTime { get; set; }

        [DataMember]
        public ClientFormattedDoubleValue Value { get; set; }

        [DataMember]
        public DataEditSampleStatus ValidityStatus { get; set; }

        [DataMember]
        public ClientDataSamplesComment? Comments { get; set; }

        /// <summary>
        /// Starts from the sample's own validity, then compares it with the best earlier record,
        /// looked up in the order Reconstructed, then Raw, then Estimated.
        /// </summary>
        private void InitializeFromUserSample(DataSample<double> sample)
        {
            ValidityStatus = sample.IsValid ? DataEditSampleStatus.ManuallyModified : DataEditSampleStatus.ManuallyInvalidated;
            DataSampleRecord<double>? previous = null;
            if (sample.RecordByStatus.Contains(DataSampleStatus.Reconstructed))
                previous = sample.RecordByStatus[DataSampleStatus.Reconstructed];
            else if (sample.RecordByStatus.Contains(DataSampleStatus.Raw))
                previous = sample.RecordByStatus[DataSampleStatus.Raw];
            else if (sample.RecordByStatus.Contains(DataSampleStatus.Estimated))
                previous = sample.RecordByStatus[DataSampleStatus.Estimated];

            // With no earlier record, or only a missing one, the status stays ManuallyModified or
            // ManuallyInvalidated.
            if (previous is null || previous.IsMissing)
                return;
            SetValidityStatusFromPreviousAdnCurrentSample(sample, previous);
        }

        /// <summary>
        /// A changed value is reported by the current validity. With the same value, only a
        /// validity flip changes the status: valid to invalid gives ManuallyInvalidated, invalid to
        /// valid gives ManuallyValidated, and no flip keeps the earlier status.
        /// </summary>
        private void SetValidityStatusFromPreviousAdnCurrentSample(DataSample<double> sample, DataSampleRecord<double> previous)
        {
            if (sample.Value != previous.Value)
            {
                if (!sample.IsValid)
                    ValidityStatus = DataEditSampleStatus.ManuallyInvalidated;
                else
                    ValidityStatus = DataEditSampleStatus.ManuallyModified;
            }
            else
            {
                if (!sample.IsValid && previous.IsValid)
                {
                    ValidityStatus = DataEditSampleStatus.ManuallyInvalidated;
                    return;
                }
                if (sample.IsValid && !previous.IsValid)
                {
                    ValidityStatus = DataEditSampleStatus.ManuallyValidated;
                }
            }
        }
    }
}
