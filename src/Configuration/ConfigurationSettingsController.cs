/*
 * Exposes one authorized HTTP GET endpoint under api/settings. It passes an entity id to the
 * injected configuration instance service, which resaves all child entities of that entity.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.WebApi;
using System;
using System.Diagnostics.CodeAnalysis;

namespace FendaVia.Influx.WebApi.Configuration
{
    [ExcludeFromCodeCoverage]
    [Route("api/settings")]
    [Authorize]
    [NewtonsoftJsonConvention]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    public class ConfigurationSettingsController
    {
        readonly IConfigurationInstanceService configurationInstanceService;

        public ConfigurationSettingsController(IConfigurationInstanceService configurationInstanceService)
        {
            this.configurationInstanceService = configurationInstanceService;
        }

        /// <summary>
        /// Returns no body. The entityId binds from the query string, and any exception from the
        /// service propagates to the framework.
        /// </summary>
        [HttpGet("resaveallchildentities")]
        public void ResaveAllChildEntities(Guid entityId)
        {
            this.configurationInstanceService.ResaveAllChildEntities(entityId);
        }
    }
}
