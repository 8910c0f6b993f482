// Stand-in for the platform's host: sets the environment from the host's settings, creates the in-memory platform
// (one entity store and the services around it), loads a module the way the platform does (both Setup calls into the
// one container, OnConfigureMvc, OnConfigurePipeline) and starts the registered IService instances.
using FendaVia.Em2s;
using FendaVia.Em2s.Alarms;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;
using FendaVia.Influx.ApplicationConfiguration;
using FendaVia.Influx.Client;
using FendaVia.Influx.Configuration.Export;
using FendaVia.Influx.DataServices;
using FendaVia.Influx.Em2sExtensions.Hierarchies;
using FendaVia.Influx.Events;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Indicators;
using FendaVia.Influx.OfflineSimulation;
using FendaVia.Influx.Scenario;
using FendaVia.Influx.Sewer;
using FendaVia.Influx.Simulation;
using FendaVia.Influx.Spatial;
using FendaVia.Influx.SpecializedRepositories;
using FendaVia.Influx.Statuses;
using FendaVia.Influx.Tags;
using FendaVia.Influx.TimeSeries;
using FendaVia.Influx.Users;
using FendaVia.Influx.Utils.FutureTime;
using Lordetro.Em2s.Application.Authorization;
using Lordetro.Em2s.Application.TimeSeries;
using Lordetro.Em2s.Application.Web;
using Lordetro.Em2s.Application.Web.API.Settings;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Identity;
using Lordetro.Em2s.Identity.HttpClients;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace FendaVia.Influx.Hosting
{
    public static class InfluxPlatformHost
    {
        // Settings: DataDirectory (default "data" beside the content root), TempDirectory, TimeZone,
        // OfflineSimulationUrl, IdentityServer (Authority, ApplicationName, ApplicationSecret).
        public static WebApplication Build(WebApplicationBuilder builder, InfluxModule module)
        {
            var configuration = builder.Configuration;
            InfluxEnvironment.Configure(
                configuration["DataDirectory"] ?? Path.Combine(builder.Environment.ContentRootPath, "data"),
                configuration["TempDirectory"]);

            var services = builder.Services;
            services.AddHttpContextAccessor();
            AddInMemoryPlatform(services, configuration);

            module.Setup(new ExecutionApplicationModuleSetup(services));
            module.Setup(new ConfigurationApplicationModuleSetup(services));
            var mvc = services.AddControllers();
            module.ConfigureMvc(mvc);
            mvc.AddControllersAsServices();

            var app = builder.Build();
            var started = app.Services.GetServices<IService>().ToList();
            app.Lifetime.ApplicationStarted.Register(() => started.ForEach(s => s.Start()));
            app.Lifetime.ApplicationStopping.Register(() => started.ForEach(s => s.Stop()));
            module.ConfigurePipeline(new ApplicationPipelineConfigurationContext(app));
            app.MapControllers();
            return app;
        }

        private static void AddInMemoryPlatform(IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<InMemoryEntityStore>();
            services.AddSingleton<IExecutionEntityStore>(sp => sp.GetRequiredService<InMemoryEntityStore>());
            services.AddSingleton<IEntityStore>(sp => sp.GetRequiredService<InMemoryEntityStore>());
            services.AddSingleton<ModelMetadata>();
            services.AddSingleton<IModelMetadata>(sp => sp.GetRequiredService<ModelMetadata>());
            services.AddSingleton<IConfigurationApplication, ConfigurationApplication>();
            services.AddSingleton<FormattedDataSampleConverter>();
            services.AddSingleton<IFormattedDataSampleConverter>(sp => sp.GetRequiredService<FormattedDataSampleConverter>());
            services.AddSingleton<IExtendedFormattedDataSampleConverter>(sp => sp.GetRequiredService<FormattedDataSampleConverter>());
            services.AddSingleton<DataSourceContextFactory>();
            services.AddSingleton<CurrentUser>();
            services.AddAuthentication(CurrentUserAuthenticationHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, CurrentUserAuthenticationHandler>(CurrentUserAuthenticationHandler.SchemeName, null);
            var identity = configuration.GetSection("IdentityServer").Get<IdentityServerResourceOptions>();
            if (identity != null)
            {
                services.AddSingleton(identity);
            }

            // Runtime, users and authorization.
            services.AddSingleton<IEm2sRuntime, Em2sRuntime>();
            services.AddSingleton<NotificationManager>();
            services.AddSingleton<INotificationManager>(sp => sp.GetRequiredService<NotificationManager>());
            services.AddSingleton<IAuthorizationChecker, AuthorizationChecker>();
            services.AddSingleton<IAuthorizationProvider, AuthorizationProvider>();
            services.AddSingleton<IUserClient, UserClient>();
            services.AddSingleton<IUserManagementService, UserManagementService>();
            services.AddSingleton<IUserNameProvider, UserNameProvider>();
            services.AddSingleton<IUserPreferencesManager, InMemoryUserPreferencesManager>();
            services.AddSingleton<IApplicationSettingsService, ApplicationSettingsService>();
            services.AddSingleton<IClientTimeZoneService, ClientTimeZoneService>();
            services.AddSingleton<ITimeService, TimeService>();
            services.AddSingleton<IFutureTimeService, FutureTimeService>();
            services.AddSingleton<IEntitiesIconCssClassContainer, EntitiesIconCssClassContainer>();

            // Entity store services.
            services.AddSingleton<IHierarchyService, InMemoryHierarchyService>();
            services.AddSingleton<IHierarchyView, HierarchyView>();
            services.AddSingleton<IUDHierarchyService, UDHierarchyService>();
            services.AddSingleton<ICustomEntityHierarchyNameResolver, CustomEntityHierarchyNameResolver>();
            services.AddSingleton<IQuantityService, InMemoryQuantityService>();
            services.AddSingleton<IInfluxContext, InMemoryInfluxContext>();
            services.AddSingleton<ITaskManager, InMemoryTaskManager>();
            services.AddSingleton<IInfluxSimulationManager, InMemorySimulationManager>();
            services.AddSingleton<ISimulationManager, SimulationManager>();
            services.AddSingleton<IOfflineSimulationConfigurationManager, OfflineSimulationConfigurationManager>();
            services.AddSingleton<IModelExecutionRepository, InMemoryModelExecutionRepository>();
            services.AddSingleton<IComputeDispatcherFactory, RecordingComputeDispatcherFactory>();
            services.AddSingleton<IClientService, ClientService>();
            services.AddSingleton<IScenarioViewService, ScenarioViewService>();
            services.AddSingleton<IDocumentManager, InMemoryDocumentManager>();
            services.AddSingleton<IAlarmManager, InMemoryAlarmManager>();
            services.AddSingleton<IEventManager, InMemoryEventManager>();
            services.AddSingleton<IEventsService, InMemoryEventsService>();
            services.AddSingleton<IIndicatorManager, InMemoryIndicatorManager>();
            services.AddSingleton<IRainEventRepository, InMemoryRainEventRepository>();
            services.AddSingleton<IUserDataValidationManager, InMemoryUserDataValidationManager>();
            services.AddSingleton<IEntityExtraInformationsService, InMemoryEntityExtraInformationsService>();
            services.AddSingleton<ISewerLongitudinalProfileService, SewerLongitudinalProfileService>();
            services.AddSingleton<ISpatialWmsRasterLayerService, SpatialWmsRasterLayerService>();
            services.AddSingleton<IFluxDiagramManager, FluxDiagramManager>();
            services.AddSingleton<ISynopticManager, SynopticManager>();
            services.AddSingleton<IDataAdminService, DataAdminService>();
            services.AddSingleton<IConfigurationExportManager, ConfigurationExportManager>();

            // Time series.
            services.AddSingleton<ITimeSeriesManager, TimeSeriesManager>();
            services.AddSingleton<ITimeSeriesForecastDataManager, TimeSeriesForecastDataManager>();
            services.AddSingleton<ITimeSeriesDataContainerManager, TimeSeriesDataContainerManager>();
            services.AddSingleton<IDataSamplesCommentManager, DataSamplesCommentManager>();
            services.AddSingleton<IInfluxForecastsSqlRepositoryFactory, InMemoryForecastsRepositoryFactory>();
            services.AddSingleton<IFutureFallbackTimeSeriesService, FutureFallbackTimeSeriesService>();
            services.AddSingleton<ITimeSeriesOperationsService, TimeSeriesOperationsService>();
        }
    }
}
