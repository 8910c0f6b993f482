/*
 * Carries one scalar form value, copied from a formatted sample when a form is read and filled
 * from JSON when it is saved.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// Scalar value of a form column, in the display unit of its quantity.
    /// </summary>
    public class FormDoubleDataSampleResponse : FormDataResponse
    {
        /// <summary>
        /// FormDataResponseJsonConverter creates the object through this constructor before
        /// populating it.
        /// </summary>
        public FormDoubleDataSampleResponse()
        {
        }

        public FormDoubleDataSampleResponse(FormattedDataSample formatted)
        {
            Time = formatted.Time;
            Value = formatted.Value;
            DisplayValue = formatted.DisplayValue;
            IsValid = formatted.IsValid;
            Status = formatted.Status;
        }

        /// <summary>
        /// Left out on save when null.
        /// </summary>
        public double? Value { get; set; }

        public string? DisplayValue { get; set; }

        public bool IsValid { get; set; }

        public DataSampleStatus Status { get; set; }
    }
}
