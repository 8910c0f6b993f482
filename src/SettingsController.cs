/*
 * Serves the settings endpoints: start-up information, files from the Client folder under the data
 * directory, and server information. Each public action first checks whether the runtime resolved
 * from the service provider reports Running. If it does not, the action returns a fallback: start
 * info built only from user and authorization services, null, or an empty ServerInformation. If it
 * does, the action builds a fresh SettingsControllerImpl through GetProxy, resolving its services
 * at that moment, and passes it the controller so it can create file results and write response
 * headers for the current request.
 */
using Influx.AspNetCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx.ApplicationConfiguration;
using FendaVia.Influx.Client;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Security;
using FendaVia.Influx.Users;
using Lordetro.Em2s.Application.Authorization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using FendaVia.Influx.Simulation;
using FendaVia.Influx.DataServices;
using IServiceProvider = System.IServiceProvider;

namespace FendaVia.Influx.WebApi
{
    /// <summary>
    /// Settings Api Controller.
    /// </summary>
    [NewtonsoftJsonConvention]
    [Route("api/settings")]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    public class SettingsController : ControllerBase
    {
        /// <summary>
        /// The client settings folder.
        /// </summary>
        public const string ClientFolderName = "Client";

        /// <summary>
        /// Services are resolved from this provider on each request instead of being injected, and
        /// GetProxy is only reached after IsRunning has returned true.
        /// </summary>
        private readonly IServiceProvider serviceProvider;
        private readonly InfluxApplicationInstanceConfiguration influxApplicationInstanceConfiguration;

        public SettingsController(IServiceProvider serviceProvider, IOptions<InfluxApplicationInstanceConfiguration> influxApplicationInstanceConfigurationOptions)
        {
            this.serviceProvider = serviceProvider;
            // An options object with a null Value falls back to a default configuration, so the
            // field is never null when handed to SettingsControllerImpl.
            this.influxApplicationInstanceConfiguration = influxApplicationInstanceConfigurationOptions.Value ?? new InfluxApplicationInstanceConfiguration();
        }

        /// <summary>
        /// Gets the frame with application informations.
        /// </summary>
        /// <returns>The frame with application informations.</returns>
        [HttpGet]
        [Route("startInfo")]
        public async Task<ApplicationStartInfo> StartInfo()
        {
            if (!this.IsRunning())
            {
                // The fallback has no stored preferences, quantity formats or model configuration,
                // but it still carries the user's roles, permissions and feature flags.
                return await this.GetDefaultStartInformationAsync();
            }

            return await this.GetProxy(this).StartInfo();
        }

        /// <summary>
        /// Gets a settings file by file name.
        /// </summary>
        /// <param name="fileName">The requested file name.</param>
        /// <returns>The <see cref="FileContentResult"/></returns>
        [HttpGet]
        [Route("files/{fileName}")]
        public FileContentResult GetSettingsFile(string fileName)
        {
            if (!this.IsRunning())
            {
                // With the runtime not running, no file is looked up and the action returns no
                // file result.
                return null;
            }

            return this.GetProxy(this).GetSettingsFile(fileName);
        }

        /// <summary>
        /// Gets a flux diagram file by file name.
        /// </summary>
        /// <param name="fileName">The requested file name.</param>
        /// <returns>The <see cref="FileStreamResult"/></returns>
        [HttpGet]
        [Route("fluxdiagram/files/{fileName}")]
        public FileStreamResult GetFluxDiagramFile(string fileName)
        {
            if (!this.IsRunning())
            {
                // Unlike the running case, which answers a missing file with an empty stream, this
                // path returns no stream at all.
                return null;
            }

            return this.GetProxy(this).GetFluxDiagramFile(fileName);
        }


        /// <summary>
        /// Get application Server Information.
        /// </summary>
        /// <returns>The <see cref="ServerInformation"/>.</returns>
        [HttpGet]
        [Route("appInformation")]
        public ServerInformation GetAppInformation()
        {
            if (!this.IsRunning())
            {
                // A ServerInformation with default property values stands in for the runtime
                // state.
                return new ServerInformation();
            }

            return this.GetProxy(this).GetAppInformation();
        }

        /// <summary>
        /// GetRequiredService throws if no runtime is registered; every status other than Running
        /// yields false.
        /// </summary>
        private bool IsRunning()
        {
            var em2sRuntime = serviceProvider.GetRequiredService<IEm2sRuntime>();
            return em2sRuntime.Status == RuntimeStatus.Running;
        }

        /// <summary>
        /// Builds the same UserInfo as SettingsControllerImpl.StartInfo, but fills the rest of the
        /// start info with empty or default values. Services come from GetService rather than
        /// GetRequiredService.
        /// </summary>
        private async Task<ApplicationStartInfo> GetDefaultStartInformationAsync(CancellationToken cancellationToken = default)
        {
            var userManagementService = serviceProvider.GetService<IUserManagementService>();
            var authorizationProvider = serviceProvider.GetService<IAuthorizationProvider>();
            var authorizationChecker = serviceProvider.GetService<IAuthorizationChecker>();

            var currentUser = await userManagementService.GetCurrentUserAsync();
            var userRoles = await authorizationProvider.GetRolesAsync(currentUser.Roles);
            // Each profile group of the user contributes its profiles, flattened into one array
            // before the lookup.
            var profiles = await authorizationProvider.GetProfilesAsync(
                currentUser.Profiles.SelectMany(x => x.Profiles).ToArray());

            // Permission names are concatenated as roles first, then profiles, with no duplicate
            // removal: if the roles grant A and B and a profile grants B, Permissions is [A, B,
            // B].
            var userRolesPermissions = userRoles.SelectMany(x => x.Permissions).Select(x => x.Name);
            var userProfilesPermissions = profiles.SelectMany(x => x.Permissions).Select(x => x.Name);

            var userInfo = new UserInfo
            {
                LoginName = currentUser.UserName,
                Name = currentUser.FirstName,
                EnableAlarms = await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.Alarms),
                EnableAlarmsManagement = await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.AlarmsManager),
                EnableToolbarScenarios = await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.ScenarioViewer),
                EnableToolbarOnlineValidation = await authorizationChecker.HasProfilePermission(Authorization.PlatformHierarchicalPermissions.DataValidation),
                EnableToolbarTasks = await authorizationChecker.IsCurrentUserAdmin(),
                EnableSynopticEdition = await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.SynopticManager),
                EnableFluxDiagramManagment = await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.FluxDiagramManager),
                EnableOperatorScenarioCreation = await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.OperatorScenarioManager),
                Roles = currentUser.Roles,
                Permissions = userRolesPermissions.Concat(userProfilesPermissions).ToArray()
            };

            // ActivatedModules and SelectedSimulationsForMultiDisplay are left at their defaults
            // here, and the execution configuration is the default one rather than one read from
            // the current simulation.
            return new ApplicationStartInfo()
            {
                UserInfo = userInfo,
                UserPreferences = new UserPreferences()
                {
                    Units = Array.Empty<ClientUnitConfiguration>()
                },
                QuantityFormats = Array.Empty<QuantityFormat>(),
                ExecutionConfiguration = ApplicationExecutionConfiguration.CreateDefault(),
                ApplicationConfiguration = new ApplicationConfiguration()
            };
        }

        /// <summary>
        /// Resolves nine services with GetRequiredService, so a missing registration throws before
        /// any work is done. A new implementation is created on every call; it shares only the
        /// instance configuration with this controller. The controller argument lets the
        /// implementation call File and reach Response for the current request.
        /// </summary>
        private SettingsControllerImpl GetProxy(ControllerBase controllerBase)
        {
            var applicationConfigurationProvider = serviceProvider.GetRequiredService<IApplicationConfigurationProvider>();
            var userManagementService = serviceProvider.GetRequiredService<IUserManagementService>();
            var authorizationChecker = serviceProvider.GetRequiredService<IAuthorizationChecker>();
            var authorizationProvider = serviceProvider.GetRequiredService<IAuthorizationProvider>();
            var entityStore = serviceProvider.GetRequiredService<IEntityStore>();
            var clientService = serviceProvider.GetRequiredService<IClientService>();
            var influxContext = serviceProvider.GetRequiredService<IInfluxContext>();
            var userPreferencesManager = serviceProvider.GetRequiredService<IUserPreferencesManager>();
            var influxSimulationManager = serviceProvider.GetRequiredService<IInfluxSimulationManager>();
            return new SettingsControllerImpl(
                applicationConfigurationProvider,
                userManagementService,
                authorizationChecker,
                authorizationProvider,
                entityStore,
                clientService,
                influxContext,
                userPreferencesManager,
                influxSimulationManager,
                this.influxApplicationInstanceConfiguration,
                controllerBase);
        }

        /// <summary>
        /// Carries out the settings requests once the runtime is running. It holds only the
        /// references given to its constructor, so each instance serves the single request it was
        /// built for.
        /// </summary>
        public class SettingsControllerImpl
        {
            private static readonly TraceSource TraceSource = Consts.CreateTraceSource();
            internal const string UserPreferencesSettingKey = "UserPreferences";
            private readonly IApplicationConfigurationProvider applicationConfigurationProvider;
            private readonly InfluxApplicationInstanceConfiguration influxApplicationInstanceConfiguration;
            private readonly IEntityStore entityStore;
            private readonly IClientService clientService;
            private readonly IInfluxContext influxContext;
            private readonly IUserManagementService userManagementService;
            private readonly IAuthorizationChecker authorizationChecker;
            private readonly IAuthorizationProvider authorizationProvider;
            private readonly IUserPreferencesManager userPreferencesManager;
            private readonly IInfluxSimulationManager influxSimulationManager;
            private readonly ControllerBase controllerBase;

            public SettingsControllerImpl(
                IApplicationConfigurationProvider applicationConfigurationProvider,
                IUserManagementService userManagementService,
                IAuthorizationChecker authorizationChecker,
                IAuthorizationProvider authorizationProvider,
                IEntityStore entityStore,
                IClientService clientService,
                IInfluxContext influxContext,
                IUserPreferencesManager userPreferencesManager,
                IInfluxSimulationManager influxSimulationManager,
                InfluxApplicationInstanceConfiguration influxApplicationInstanceConfiguration,
                ControllerBase controllerBase)
            {
                // Only the configuration provider is null-checked; the other dependencies are
                // stored as given, and GetAppInformation is the one member that tolerates a null
                // entity store.
                ValidationHelper.IsNotNull(applicationConfigurationProvider, nameof(applicationConfigurationProvider));

                this.applicationConfigurationProvider = applicationConfigurationProvider;
                this.userManagementService = userManagementService;
                this.authorizationChecker = authorizationChecker;
                this.authorizationProvider = authorizationProvider;
                this.entityStore = entityStore;
                this.clientService = clientService;
                this.influxContext = influxContext;
                this.userPreferencesManager = userPreferencesManager;
                this.influxSimulationManager = influxSimulationManager;
                this.influxApplicationInstanceConfiguration = influxApplicationInstanceConfiguration;
                this.controllerBase = controllerBase;
            }


            /// <summary>
            /// Builds the full start info. User flags and permissions are computed as in the
            /// controller's fallback. Then the user's stored preferences are loaded, one quantity
            /// format is derived for each preferred unit, and default application settings are
            /// merged with the model's configuration.
            /// </summary>
            public async Task<ApplicationStartInfo> StartInfo()
            {
                var currentUser = await userManagementService.GetCurrentUserAsync();
                var userRoles = await authorizationProvider.GetRolesAsync(currentUser.Roles);
                var profiles = await authorizationProvider.GetProfilesAsync(
                    currentUser.Profiles.SelectMany(x => x.Profiles).ToArray());

                var userRolesPermissions = userRoles.SelectMany(x => x.Permissions).Select(x => x.Name);
                var userProfilesPermissions = profiles.SelectMany(x => x.Permissions).Select(x => x.Name);

                var userInfo = new UserInfo
                {
                    LoginName = currentUser.UserName,
                    Name = currentUser.FirstName,
                    EnableAlarms = await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.Alarms),
                    EnableAlarmsManagement = await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.AlarmsManager),
                    EnableToolbarScenarios = await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.ScenarioViewer),
                    EnableToolbarOnlineValidation = await authorizationChecker.HasProfilePermission(Authorization.PlatformHierarchicalPermissions.DataValidation),
                    EnableToolbarTasks = await authorizationChecker.IsCurrentUserAdmin(),
                    EnableSynopticEdition = await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.SynopticManager),
                    EnableOperatorScenarioCreation = await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.OperatorScenarioManager),
                    EnableFluxDiagramManagment = await authorizationChecker.HasProfilePermission(InfluxHierarchicalPermissions.FluxDiagramManager),
                    Roles = currentUser.Roles,
                    Permissions = userRolesPermissions.Concat(userProfilesPermissions).ToArray()
                };

                var preferences = await userPreferencesManager.GetCurrentUserPreferencesAsync();
                // The formats follow the order of preferences.Units, one per unit.
                var quantityFormats = GetQuantityFormats(preferences.Units);

                // The defaults are built first from the current entity store and the user's menu
                // rights. Merge then combines them with the configuration read from the provider,
                // using the user and the authorization checker.
                var appConfiguration = GetDefaultApplicationConfiguration(currentUser);

                var modelApplicationConfiguration = applicationConfigurationProvider.GetApplicationConfiguration();
                appConfiguration.Merge(currentUser, modelApplicationConfiguration, authorizationChecker);

                return new ApplicationStartInfo()
                {
                    UserInfo = userInfo,
                    UserPreferences = preferences,
                    QuantityFormats = quantityFormats,
                    ApplicationConfiguration = appConfiguration,
                    ExecutionConfiguration = ApplicationExecutionConfiguration.CreateFromCurrent(this.entityStore, this.influxContext.Simulation, this.influxApplicationInstanceConfiguration),
                    ActivatedModules = ModuleRegistrationMediator.ClientModulesNames.ToArray(),
                    SelectedSimulationsForMultiDisplay = this.influxSimulationManager.GetSimulations()
                        .Where(s => s.SimulationType is InfluxSimulationType.MultiPeriod && s.IsAlwaysDisplayed)
                        .Select(s => new SimulationInfo(s) { EntityId = s.MultiScenarioIds.FirstOrDefault() })
                        .ToArray(),
                };
            }

            public FileContentResult GetSettingsFile(string fileName)
            {
                // GetFullPath collapses "..", so the prefix check below sees the real target. For
                // example, "../x.json" resolves to the data directory itself and is rejected. A
                // rooted fileName makes Path.Combine return that name alone, which then also fails
                // the check.
                var path = Path.GetFullPath(Path.Combine(InfluxEnvironment.DataDirectory, ClientFolderName, fileName));

                if (!IsInClientFolder(path) || !System.IO.File.Exists(path))
                {
                    // A path outside the Client folder and a missing file are reported the same
                    // way, with the resolved full path as the message.
                    throw new FileNotFoundException(path);
                }

                // The content type is chosen by extension, ignoring case: "Logo.PNG" gives
                // image/png, and any extension other than .json, .png or .svg keeps
                // application/binary.
                string contentType = "application/binary";
                string extension = Path.GetExtension(path);
                if (extension.Equals(".json", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = "application/json";
                }
                else if (extension.Equals(".png", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = "image/png";
                }
                else if (extension.Equals(".svg", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = "image/svg+xml";
                }

                // The whole file is read into memory before the result is built.
                var contents = System.IO.File.ReadAllBytes(path);
                return controllerBase.File(contents, contentType);
            }

            /// <summary>
            /// Uses the same folder and the same containment check as GetSettingsFile. A rejected
            /// or missing file yields an empty application/binary stream instead of an exception.
            /// </summary>
            public FileStreamResult GetFluxDiagramFile(string fileName)
            {
                var path = Path.GetFullPath(Path.Combine(InfluxEnvironment.DataDirectory, ClientFolderName, fileName));

                string contentType = "application/binary";
                if (!IsInClientFolder(path) || !System.IO.File.Exists(path))
                {
                    var empty = new MemoryStream();
                    return new FileStreamResult(empty, contentType);
                }

                // Only .json gets a specific content type here; every other extension is sent as
                // application/binary.
                if (Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = "application/json";
                }

                var contents = System.IO.File.ReadAllBytes(path);
                // The response headers are set directly as well as on the result, so the length
                // matches the byte array wrapped in the stream.
                controllerBase.Response.ContentType = contentType;
                controllerBase.Response.ContentLength = contents.Length;
                return new FileStreamResult(new MemoryStream(contents), contentType);
            }

            public ServerInformation GetAppInformation()
            {
                // Without an entity store, no purge strategy is looked up and null is passed
                // instead.
                if (this.entityStore != null)
                {
                    return ServerInformation.GetCurrentState(entityStore.GetSingleton<PurgeStrategy>());
                }

                return ServerInformation.GetCurrentState(null);
            }

            private static bool IsInClientFolder(string path)
            {
                // The trailing separator keeps a sibling folder whose name starts with the same
                // letters, such as "ClientOld", from matching. It also means the Client folder
                // itself does not count as inside.
                var clientDirectory = Path.GetFullPath(Path.Combine(InfluxEnvironment.DataDirectory, ClientFolderName)) + Path.DirectorySeparatorChar;
                // The ordinal comparison is case-sensitive, so a path that differs from the folder
                // only in letter case is rejected.
                return path.StartsWith(clientDirectory, StringComparison.Ordinal);
            }

            /// <summary>
            /// Assembles the defaults that StartInfo merges: map settings from the entity store,
            /// chart settings, menu items filtered for the user, and every stored color scale
            /// wrapped for the client.
            /// </summary>
            private ApplicationConfiguration GetDefaultApplicationConfiguration(User user)
            {
                return new ApplicationConfiguration()
                {
                    Map = MapConfiguration.CreateFromCurrent(this.entityStore),
                    Chart = ChartConfiguration.CreateFromCurrent(),
                    MenuItems = ApplicationConfiguration.GetMainMenuItems(this.clientService, user, this.authorizationChecker),
                    ColorScales = this.entityStore.GetEntities<ColorScale>().Select(c => new ClientColorScale(c)).ToArray()
                };
            }

            /// <summary>
            /// Looks up one Quantity per unit by the unit's Id and derives its format. An empty
            /// unit array gives an empty result.
            /// </summary>
            private QuantityFormat[] GetQuantityFormats(ClientUnitConfiguration[] units)
            {
                var list = new List<QuantityFormat>();
                foreach (var unit in units)
                {
                    var quantity = this.entityStore.GetEntity<Quantity>(unit.Id);
                    var quantityFormat = QuantityFormat.GetQuantityFormat(quantity);
                    list.Add(quantityFormat);
                }

                return list.ToArray();
            }
        }
    }

    /// <summary>
    /// The user part of the start info, serialized to the client: identity, role names, combined
    /// permission names and one flag per feature, each flag set from an authorization check.
    /// </summary>
    public class UserInfo
    {
        [DataMember]
        public string LoginName { set; get; }

        [DataMember]
        public string Name { set; get; }

        [DataMember]
        public bool EnableAlarms { set; get; }

        [DataMember]
        public bool EnableAlarmsManagement { set; get; }

        [DataMember]
        public bool EnableToolbarScenarios { set; get; }

        [DataMember]
        public bool EnableToolbarOnlineValidation { set; get; }

        [DataMember]
        public bool EnableToolbarTasks { set; get; }

        [DataMember]
        public bool EnableSynopticEdition { set; get; }

        [DataMember]
        public bool EnableOperatorScenarioCreation { set; get; }

        [DataMember]
        public string[] Permissions { get; set; }

        [DataMember]
        public string[] Roles { get; set; }

        [DataMember]
        public bool EnableFluxDiagramManagment { get; set; }
    }
}
