/*
 * Turns ECP data into a UTF-8 CSV file with a byte order mark. The constructor builds two column
 * mappers once. The time mapper outputs the request's start and end, converted from UTC to the
 * client time zone. The entity mapper outputs one row per entity, with the flow and rainfall unit
 * symbols from the quantity service placed into some headers. ExportCsv gets the entities from the
 * ECP service and writes a header line and a value line for the period, then an entity header line
 * and one line per entity.
 */
using System.Globalization;
using System.Text;
using FendaVia.Em2s;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Utils;
using FendaVia.Influx.Utils.Csv;
using et = FendaVia.Influx.WebApi.ECP.EcpReportResources;

namespace FendaVia.Influx.WebApi.ECP
{
    /// <summary>
    /// CSV report exporter for ECP
    /// </summary>
    public class CsvEcpReportExporter
    {
        private readonly IECPService ecpService;

        /// <summary>
        /// The Csv time fixed cells mapper
        /// </summary>
        private readonly ObjectMapper<EcpReportRequest> timeMapper;

        /// <summary>
        /// The Csv entity fixed cells mapper
        /// </summary>
        private readonly ObjectMapper<IClientEcpEntity> entityMapper;

        public CsvEcpReportExporter(IECPService ecpService, IQuantityService quantityService, TimeZoneInfo clientTimeZone)
        {
            this.ecpService = ecpService;


            // The null-conditional chains below leave a unit symbol null, instead of throwing,
            // when the quantity, its display configuration or its unit is missing.
            var flowQuantity = quantityService.GetQuantity(StandardQuantities.VolumicFlow);
            var rainfallQuantity = quantityService.GetQuantity(StandardQuantities.Rainfall);

            string? flowUnit = flowQuantity?.DisplayConfiguration?.DisplayUnit?.Symbol;
            string? rainfallUnit = rainfallQuantity?.DisplayConfiguration?.DisplayUnit?.Symbol;


            // Start and End are read as UTC and moved into the client time zone before FormatDate
            // renders them. ConvertTimeFromUtc throws if a value has DateTimeKind.Local.
            this.timeMapper = new ObjectMapper<EcpReportRequest>()
                .AddProperty(et.ExcelHeaderComputationStart, req => TimeZoneInfo.ConvertTimeFromUtc(req.Start, clientTimeZone),
                    formatter: FormatDate())
                .AddProperty(et.ExcelHeaderComputationEnd, req => TimeZoneInfo.ConvertTimeFromUtc(req.End, clientTimeZone),
                    formatter: FormatDate());


            // The order of the AddProperty calls fixes the column order. Headers and rows both
            // come from this mapper, so they stay aligned. Upstream and downstream names are
            // joined with " & ", so ["A", "B"] gives "A & B" and an empty list gives an empty
            // cell. Only the two nullable double columns get FormatDouble(1).
            this.entityMapper = new ObjectMapper<IClientEcpEntity>()
                .AddProperty(et.ExcelHeaderSewageSystem, r => r.SewageSystem?.Name)
                .AddProperty(et.ExcelHeaderEntity, r => r.Name)
                .AddProperty(et.ExcelHeaderParentEntity, r => r.Parent)
                .AddProperty(et.ExcelHeaderUpstreamCollectionSystem, r => string.Join(" & ", r.UpstreamCollectionSystems))
                .AddProperty(et.ExcelHeaderDownstreamCollectionSystem, r => string.Join(" & ", r.DownstreamCollectionSystems))
                .AddProperty(et.ExcelHeaderSurface, r => r.Surface)
                .AddProperty(et.ExcelHeaderNetworkLength, r => r.NetworkLength)
                .AddProperty(et.ExcelValidTotalVolumeRatio, r => r.ValidTotalVolumeRatio)
                .AddProperty(StringHelper.FormatCurrentCulture(et.ExcelAreaInstantTotalVolume, flowUnit), r => r.AreaInstantTotalVolume)
                .AddProperty(et.ExcelHeaderEquivalentInhabitantsTheorical, r => r.EquivalentInhabitants)
                .AddProperty(et.ExcelHeaderEquivalentInhabitantsComputed, r => r.TheoreticalPopulationEquivalent, FormatDouble(1))
                .AddProperty(StringHelper.FormatCurrentCulture(et.ExcelAreaInstantWasteWaterVolume, flowUnit), r => r.AreaInstantWasteWaterVolume)
                .AddProperty(et.ExcelWasteWaterVolumeRatio, r => r.WastWaterVolumeRatio)
                .AddProperty(StringHelper.FormatCurrentCulture(et.ExcelAreaInstantECPVolume, flowUnit), r => r.AreaInstantECPVolume)
                .AddProperty(et.ExcelParasiticClearWaterVolumeRatio, r => r.ParasiticClearWaterVolumeRatio)
                .AddProperty(StringHelper.FormatCurrentCulture(et.ExcelLinearInfiltrationFactor, flowUnit), r => r.LinearInfiltrationFactor)
                .AddProperty(StringHelper.FormatCurrentCulture(et.ExcelHeaderRainfall, rainfallUnit), r => r.RainAccumulationArea)
                .AddProperty(StringHelper.FormatCurrentCulture(et.ExcelAreaInstantECPMVolume, flowUnit), r => r.AreaInstantECPMVolume)
                .AddProperty(et.ExcelECPMVolumeRatio, r => r.MeteoricClearWaterVolumeRatio)
                .AddProperty(et.ExcelHeaderWaterproofingCoefficient, r => r.WaterproofingCoefficient)
                .AddProperty(et.ExcelHeaderActiveSurface, r => r.ActiveSurface, FormatDouble(1))
                .AddProperty(et.ExcelHeaderImperviousSurface, r => r.ImperviousSurface)
                .AddProperty(et.ExcelHeaderCorrelationCoefficient, r => r.CorrelationCoefficient)
                ;
        }

        /// <summary>
        /// Mime type of the exported file
        /// </summary>
        public string FileMimeType => "text/csv";

        /// <summary>
        /// Export the CSV to a memory stream.
        /// </summary>
        /// <returns>A memory stream containing a CSV file.</returns>
        public MemoryStream ExportCsv(EcpReportRequest request, IEnumerable<HierarchyNodeView> nodes)
        {
            // The report request and the hierarchy nodes are both passed to the service, which
            // returns the entity rows.
            var results = this.ecpService.GetExportData(request, nodes);

            var str = new MemoryStream();
            // The whole CSV is built as one string and then encoded in a single step.
            var buffer = Encoding.UTF8.GetBytes(this.ExportCsvAsText(results, request));
            // The UTF-8 preamble EF BB BF goes in front of the text so that readers which check
            // for a preamble recognise the file as UTF-8.
            var bom = Encoding.UTF8.GetPreamble();
            var all = Enumerable.Concat(bom, buffer).ToArray();
            str.Write(all, 0, all.Length);

            return str;
        }

        private string ExportCsvAsText(IEnumerable<IClientEcpEntity> reportEntities, EcpReportRequest request)
        {
            var writer = new CsvWriter();

            // fixed cells
            var timeHeaders = this.timeMapper.GetHeaders();
            // The period block comes first: one header line, then one line of formatted start and
            // end values.
            writer.AppendLine(timeHeaders);

            var timeValues = this.timeMapper.Process(request);
            writer.AppendLine(timeValues);

            // fixed cells
            var entityHeaders = this.entityMapper.GetHeaders();
            // The entity table comes after the period block. Its own header line is written even
            // when there are no entities.
            writer.AppendLine(entityHeaders);

            // An empty sequence yields a file holding only the three header and value lines.
            foreach (var result in reportEntities)
            {
                var row = this.entityMapper.Process(result);
                writer.AppendLine(row);
            }
            return writer.Write();
        }

        /// <summary>
        /// The delegate gets the boxed cell value. A double? with a value unboxes to double and is
        /// rounded, while null gives an empty cell. Math.Round rounds to even by default, so 12.34
        /// gives 12.3 and 12.25 gives 12.2.
        /// </summary>
        private Func<object, string> FormatDouble(int decimals = 1)
        {
            return res => res is double value ? Math.Round(value, decimals).ToString(CultureInfo.CurrentUICulture) : string.Empty;
        }

        /// <summary>
        /// Anything other than a DateTime, including null, becomes an empty cell. Dates use the UI
        /// culture's default format, which includes the time.
        /// </summary>
        private Func<object, string> FormatDate()
        {
            return res => res is DateTime date ? date.ToString(CultureInfo.CurrentUICulture) : string.Empty;
        }
    }
}
