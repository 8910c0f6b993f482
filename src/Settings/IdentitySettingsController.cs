/*
 * Serves identity-provider client settings at api/identity/settings without requiring an
 * authenticated user. The settings are built from the injected IdentityServerResourceOptions and
 * the IdentityApplicationInfo for its application name.
 */
namespace FendaVia.Influx.WebApi.Settings
{
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;
    using Lordetro.Em2s.Identity;

    [Route("api/identity")]
    [AllowAnonymous]
    [NewtonsoftJsonConvention]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    public class IdentitySettingsController : ControllerBase
    {
        private readonly IdentityServerResourceOptions identityServerResourceOptions;
        /// <summary>
        /// Used when no options are supplied; the field then stays null, so the settings route
        /// answers 404.
        /// </summary>
        public IdentitySettingsController()
        {
        }
        public IdentitySettingsController(IdentityServerResourceOptions identityServerResourceOptions)
        {
            this.identityServerResourceOptions = identityServerResourceOptions;
        }

        [HttpGet("settings")]
        public ActionResult<IdentityServerClientOptions> GetIdentitySettings()
        {
            if (identityServerResourceOptions == null)
            {
                return NotFound();
            }

            // Client id, scope and application name come from the application info, and the
            // authority is the configured Uri turned into a string.
            var applicationInfo = IdentityApplicationInfo.Get(this.identityServerResourceOptions.ApplicationName);

            return new IdentityServerClientOptions
            {
                Authority = identityServerResourceOptions.Authority.ToString(),
                ClientId = applicationInfo.ApplicationClientId,
                ScopeClaim = applicationInfo.ApiResourceScopeName,
                ApplicationId = applicationInfo.Name
            };
        }
    }
}
