using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi
{
    /// <summary>
    /// Feature flags telling the client which graphic editor menus to show.
    /// </summary>
    public class ApplicationConfigurationEnabledFeatures
    {
        /// <summary>
        ///     Pdf report with sql report can be generated (sql reports are in graphic editor menu)
        /// </summary>
        [DataMember]
        public bool HasSQLReports { get; set; }

        /// <summary>
        ///     User can add report modeles and generate them (Entity Web MRD report) (modele reports are in graphic editor menu)
        /// </summary>
        [DataMember]
        public bool UserReports { get; set; }

        /// <summary>
        ///     Menu to import data is present in graphic editor menu
        /// </summary>
        [DataMember]
        public bool HasDataImport { get; set; }

        /// <summary>
        ///     Menu to export sandre data is present in graphic editor menu
        /// </summary>
        [DataMember]
        public bool HasSandreExport { get; set; }

        /// <summary>
        ///     Menu entity edit forms are present in graphic editor menu
        /// </summary>

        [DataMember]
        public bool HasDataEditForms { get; set; }
    }
}
