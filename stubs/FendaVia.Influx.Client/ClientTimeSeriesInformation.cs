// Stand-in for the platform's client description of a time series (identity, unit, lock date), sent to and bound from the browser.
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Client
{
    public class ClientTimeSeriesInformation
    {
        public ClientTimeSeriesInformation()
        {
        }

        public ClientTimeSeriesInformation(TimeSeriesBase timeSeriesBase)
        {
            if (timeSeriesBase == null)
            {
                return;
            }

            this.Id = timeSeriesBase.Id;
            this.Name = timeSeriesBase.Name;
            this.Description = timeSeriesBase.Description;
            this.Mnemonic = timeSeriesBase.Mnemonic;
            this.QuantityId = timeSeriesBase.Quantity?.Id;
            this.Unit = timeSeriesBase.Quantity?.DisplayConfiguration?.DisplayUnit?.Symbol ?? timeSeriesBase.Quantity?.Unit?.Symbol;
            this.LockDate = timeSeriesBase.LockTime;
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Mnemonic { get; set; }

        public Guid? QuantityId { get; set; }

        public string Unit { get; set; }

        public DateTime? LockDate { get; set; }
    }
}
