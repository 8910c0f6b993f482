/*
 * Returns the current user's preferences over GET api/userPreferences, after first asking the user
 * management service for the current user. When that user has no user name, it logs the request's
 * claims, whether an authorization header was sent and the identity server settings, then answers
 * 401 instead of loading preferences.
 */
using Microsoft.AspNetCore.Mvc;
using FendaVia.Influx.Users;
using System.Diagnostics;
using FendaVia.Influx.Execution;
using FendaVia.Em2s;
using System.Threading.Tasks;
using System.Linq;
using Lordetro.Em2s.Application.Authorization;
using FendaVia.Influx.ApplicationConfiguration;
using FendaVia.Influx.Security;

namespace FendaVia.Influx.WebApi
{
    [Route("api/userPreferences")]
    [NewtonsoftJsonConvention]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    public class UserPreferencesController : ControllerBase
    {
        /// <summary>
        /// Static, so a single trace source is shared by every instance of the controller.
        /// </summary>
        private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

        private readonly IExecutionEntityStore entityStore;
        private readonly IUserManagementService userManagementService;
        private readonly IUserPreferencesManager userPreferencesManager;

        public UserPreferencesController(IExecutionEntityStore entityStore, IUserPreferencesManager userPreferencesManager, IUserManagementService userManagementService)
        {
            this.entityStore= entityStore;
            this.userManagementService = userManagementService;
            this.userPreferencesManager= userPreferencesManager;
        }

        [HttpGet]
        [ProducesResponseType(200)]
        public async Task<ActionResult<UserPreferences>> GetUserPreferences()
        {
            var currentUser = await this.userManagementService.GetCurrentUserAsync();
            // An empty or null user name is treated as an unrecognized token, and the preferences
            // manager is not called in that case.
            if (string.IsNullOrEmpty(currentUser.UserName))
            {
                // Each claim becomes "Type : t - Value : v", and the claims are joined with
                // semicolons so one log line shows everything the token carried.
                string claims = string.Join(";", User.Claims.Select(x => $"Type : {x.Type} - Value : {x.Value}"));
                var influxApplicationConfiguration = InfluxEnvironment.ApplicationConfiguration;
                TraceSource.TraceError($"Token not recognized, username is null, details : {claims}");
                // Logs only whether the authorization header is non-empty, not its value.
                TraceSource.TraceError($"Token present : {!string.IsNullOrEmpty(this.Request.Headers["authorization"])}");
                TraceSource.TraceError($"Identity data : Authority: {influxApplicationConfiguration.IdentityServer.Authority}, Audience: {influxApplicationConfiguration.IdentityServer.Audience}, Https Metadata: {influxApplicationConfiguration.IdentityServer.RequireHttpsMetadata}");

                return Unauthorized();
            }

            IUserPreferences userPreferences = await this.userPreferencesManager.GetCurrentUserPreferencesAsync();

            return Ok(userPreferences);
        }
    }
}
