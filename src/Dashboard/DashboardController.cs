/*
 * Returns a named dashboard's JSON text, read from the Client folder under the data directory and
 * wrapped in a DashboardComposition. The name is checked for content, resolved to a full path, and
 * confined to that folder before the whole file is read as a string. A path outside the folder and
 * a missing file both end in FileNotFoundException.
 */
using System;
using System.IO;
using Rallavik.Lordetro.Eau;
using Microsoft.AspNetCore.Mvc;
using FendaVia.Em2s;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.WebApi.Dashboard
{
    [Route("api/dashboard")]
    [NewtonsoftJsonConvention]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    public class DashboardController : ControllerBase
    {
        public DashboardController(IExecutionEntityStore entityStore)
        {
            ValidationHelper.IsNotNull(entityStore);
        }

        [HttpGet]
        [Route("dashboardconfiguration/{dashboardName}")]
        public DashboardComposition GetDashboardDefinition(string dashboardName)
        {
            WebServiceValidationHelper.IsNotNullOrWhiteSpace(dashboardName, nameof(dashboardName));

            var clientDirectory = Path.GetFullPath(Path.Combine(InfluxEnvironment.DataDirectory, "Client"));
            var path = Path.GetFullPath(Path.Combine(InfluxEnvironment.DataDirectory, "Client", $"{dashboardName}.json"));
            // Full paths are compared with a trailing separator. This rejects names such as "../x"
            // that resolve outside Client, and also a sibling folder such as ClientOld that only
            // shares the prefix.
            if (!path.StartsWith(clientDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new FileNotFoundException(path);
            }

            if (!System.IO.File.Exists(path))
            {
                throw new FileNotFoundException(path);
            }
            
            return new DashboardComposition
            {
                DashboardDefinition = System.IO.File.ReadAllText(path)
            };
        }
    }
}
