/*
 * Registers this web API's services with the host's module system and sets up its MVC and request
 * pipeline. One Setup overload binds service interfaces to implementations in the execution entity
 * store. The other runs the base setup, then registers configuration-side services and turns on
 * serialization of embedded entities in a shared settings section. MVC gains this assembly as an
 * application part, and the pipeline serves a single-page web client from a WebClient folder
 * unless the process runs as a task outside a simulated context. A resource class beside the
 * module reads localized message strings by key.
 */
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using System.Diagnostics.CodeAnalysis;
using FendaVia.Em2s.Runtime;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Web;
using FendaVia.Influx.Client;
using FendaVia.Influx.ApplicationConfiguration;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Tasks;
using FendaVia.Em2s;
using Microsoft.AspNetCore.Http;
using FendaVia.Influx.Services;
using FendaVia.Influx.OfflineSimulation;
using FendaVia.Influx.WebApi.ECP;
using Lordetro.Em2s.Configuration.Services;
using System.IO;
using FendaVia.Influx.WebApi.Geography.Services;

namespace FendaVia.Influx.WebApi
{
    /// <summary>
    /// Module for web API.
    /// </summary>
    /// <remarks>
    /// The minimal dependency offered to add a service to the entity store configuration is to depend on <see cref="InfluxModule"/>.
    /// </remarks>
    [ModuleDependency(typeof(InfluxCoreModule))]
    [ExcludeFromCodeCoverage]
    public class WebApiModule : InfluxModule
    {
        /// <summary>
        // Configures the module.
        /// </summary>
        public override void Setup(ExecutionApplicationModuleSetup setup)
        {
            // Multi store mono entities
            setup.RegisterEntityStoreService<IGeographyService, GeographyService>();
            // Each line pairs one service interface with the class registered for it in the entity
            // store setup.
            setup.RegisterEntityStoreService<IEntityPushpinService, EntityPushpinService>();
            setup.RegisterEntityStoreService<IECPService, ECPService>();
            setup.RegisterEntityStoreService<IECPComputationService, ECPComputationService>();
            setup.RegisterEntityStoreService<IEventControllerService, EventControllerService>();
            setup.RegisterEntityStoreService<IConfigurationImportService, ConfigurationImportService>();
            setup.RegisterEntityStoreService<IConfigurationService, ConfigurationService>();
            setup.RegisterEntityStoreService<IFormTimeSeriesManager, DataEdit.FormTimeSeriesManager>();
            setup.RegisterEntityStoreService<IDataEditTimeSeriesManager, DataEdit.DataEditTimeSeriesTimeSeriesManager>();
            setup.RegisterEntityStoreService<DataEdit.IDataEditFormManager, DataEdit.DataEditFormManager>();
            setup.RegisterEntityStoreService<Events.IEventClientConverter, Events.EventClientConverter>();
            setup.RegisterEntityStoreService<UnitsOfMeasure.IUnitsManager, UnitsOfMeasure.UnitsManager>();
        }

        /// <summary>
        /// Configures the module.
        /// </summary>
        public override void Setup(ConfigurationApplicationModuleSetup setup)
        {
            // The base setup runs first, and the registrations below are added after it.
            base.Setup(setup);
            setup.RegisterService<IEntityNodeConverter, Configuration.InfluxEntityNodeConverter>();
            setup.RegisterService<IConfigurationInstanceService, ConfigurationInstanceService>();
            // Application configuration is read through a provider backed by local files.
            setup.RegisterService<IApplicationConfigurationProvider, LocalFileApplicationConfigurationProvider>();

            // Current is shared static state, so this setting reaches every reader of the section,
            // not only this module.
            Em2sSection.Current.GlobalEntitiesSettings.SerializeEmbeddedEntities = true; // We need Synoptics sub entities for DataEdit as for the moment only client Data exist and if form contains embedded sub forms (possibly leveraged on qualification criteria)
        }

        /// <inheritdoc />
        protected override void OnConfigureMvc(IMvcBuilder builder)
        {
            base.OnConfigureMvc(builder);
            // Adds this assembly as an MVC application part so that the controllers it contains
            // are found and routed.
            builder.AddApplicationPart(typeof(WebApiModule).Assembly);
        }

        /// <inheritdoc />
        protected override void OnConfigurePipeline(ApplicationPipelineConfigurationContext context)
        {
            base.OnConfigurePipeline(context);

            // Instance mode other than Task always serves the client; Task mode serves it only in
            // a simulated context; otherwise nothing is mapped at "/" here.
            if (InfluxEnvironment.InstanceMode != ApplicationInstanceMode.Task || OfflineApplicationExtensions.IsSimulatedContext(context))
            {
                // Serves files for the root path from the WebClient folder under the executing
                // directory.
                context.ApplicationBuilder.UsePhysicalSpa(
                    "/",
                    Path.Combine(InfluxEnvironment.ExecutingDirectory, "WebClient"));
            }
        }
    }

    /// <summary>
    /// Gives typed access to this assembly's string resources; each property looks up its own key
    /// through a single shared ResourceManager.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class WepApiResources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Null by default; ResourceManager.GetString with a null culture uses the current UI
        /// culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal WepApiResources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // The manager is created on first access and kept in the static field for all
                // later lookups.
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("FendaVia.Influx.WebApi.WepApiResources", typeof(WepApiResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            // The field is static, so setting Culture changes the lookups of every property below
            // for all callers.
            set
            {
                resourceCulture = value;
            }
        }

        internal static string DataQueryTypeIsNotSupported
        {
            get
            {
                // Returns the entry for this key in the chosen culture; GetString returns null
                // when the resource set has no such key.
                return ResourceManager.GetString("DataQueryTypeIsNotSupported", resourceCulture);
            }
        }

        internal static string EntityNotFound
        {
            get
            {
                return ResourceManager.GetString("EntityNotFound", resourceCulture);
            }
        }

        internal static string InvalidDataSource
        {
            get
            {
                return ResourceManager.GetString("InvalidDataSource", resourceCulture);
            }
        }

        internal static string MultipleEntitiesFoundWithTag
        {
            get
            {
                return ResourceManager.GetString("MultipleEntitiesFoundWithTag", resourceCulture);
            }
        }

        internal static string NoVersionFound
        {
            get
            {
                return ResourceManager.GetString("NoVersionFound", resourceCulture);
            }
        }

        internal static string OnlyScalarTimeSeriesAreSupported
        {
            get
            {
                return ResourceManager.GetString("OnlyScalarTimeSeriesAreSupported", resourceCulture);
            }
        }

        internal static string PublicAPIDocumentation
        {
            get
            {
                return ResourceManager.GetString("PublicAPIDocumentation", resourceCulture);
            }
        }

        internal static string SavingFormData
        {
            get
            {
                return ResourceManager.GetString("SavingFormData", resourceCulture);
            }
        }

        internal static string TimeSeriesMustHaveAValidSource
        {
            get
            {
                return ResourceManager.GetString("TimeSeriesMustHaveAValidSource", resourceCulture);
            }
        }

        internal static string TimeSeriesTypeIsNotSupported
        {
            get
            {
                return ResourceManager.GetString("TimeSeriesTypeIsNotSupported", resourceCulture);
            }
        }
    }
}
