// Stand-in for the platform's Newtonsoft.Json convention: the controllers (or actions) that carry it read their
// [FromBody] parameters and write their object results with Newtonsoft.Json, using the host's
// MvcNewtonsoftJsonOptions settings ([DataContract]/[DataMember] are honoured). A [DataContract] type with no usable
// constructor is created uninitialized, as DataContractSerializer does.
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace FendaVia.Influx
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class NewtonsoftJsonConventionAttribute : Attribute, IControllerModelConvention, IActionModelConvention
    {
        public void Apply(ControllerModel controller)
        {
            foreach (var action in controller.Actions)
            {
                Apply(action);
            }
        }

        public void Apply(ActionModel action)
        {
            if (!action.Filters.OfType<NewtonsoftJsonResultFilter>().Any())
            {
                action.Filters.Add(new NewtonsoftJsonResultFilter());
            }

            foreach (var parameter in action.Parameters.Where(p => p.BindingInfo?.BindingSource == BindingSource.Body))
            {
                parameter.BindingInfo.BinderType = typeof(NewtonsoftJsonBodyModelBinder);
            }
        }

        // The host's Newtonsoft settings, with the [DataContract] creator fix; built once per settings object.
        internal static JsonSerializerSettings GetSettings(System.IServiceProvider services)
        {
            var source = services.GetService<IOptions<MvcNewtonsoftJsonOptions>>()?.Value.SerializerSettings ?? new JsonSerializerSettings();
            return SettingsCache.GetValue(source, s =>
            {
                var settings = new JsonSerializerSettings(s);
                settings.ContractResolver = new DataContractCreatorResolver(s.ContractResolver ?? new DefaultContractResolver());
                return settings;
            });
        }

        private static readonly ConditionalWeakTable<JsonSerializerSettings, JsonSerializerSettings> SettingsCache = new();

        private sealed class DataContractCreatorResolver : IContractResolver
        {
            private readonly IContractResolver inner;

            public DataContractCreatorResolver(IContractResolver inner)
            {
                this.inner = inner;
            }

            public JsonContract ResolveContract(Type type)
            {
                var contract = inner.ResolveContract(type);
                if (contract is JsonObjectContract objectContract && objectContract.DefaultCreator == null && objectContract.OverrideCreator == null
                    && !type.IsAbstract && !type.IsInterface && type.IsDefined(typeof(DataContractAttribute), false))
                {
                    objectContract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(type);
                    objectContract.DefaultCreatorNonPublic = false;
                }

                return contract;
            }
        }

        private sealed class NewtonsoftJsonResultFilter : IResultFilter
        {
            public void OnResultExecuting(ResultExecutingContext context)
            {
                if (context.Result is ObjectResult result && result.Formatters.Count == 0)
                {
                    var services = context.HttpContext.RequestServices;
                    result.Formatters.Add(new HttpNoContentOutputFormatter());
                    result.Formatters.Add(new StringOutputFormatter());
                    result.Formatters.Add(new NewtonsoftJsonOutputFormatter(
                        GetSettings(services),
                        ArrayPool<char>.Shared,
                        services.GetService<IOptions<MvcOptions>>()?.Value ?? new MvcOptions(),
                        services.GetService<IOptions<MvcNewtonsoftJsonOptions>>()?.Value));
                }
            }

            public void OnResultExecuted(ResultExecutedContext context)
            {
            }
        }

        // Resolves "$type" among the loaded assemblies (none is loaded for it) and refuses a type that is not a subclass.
        private sealed class SubclassBinder : ISerializationBinder
        {
            private readonly Type baseType;

            public SubclassBinder(Type baseType)
            {
                this.baseType = baseType;
            }

            public Type BindToType(string assemblyName, string typeName)
            {
                var type = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => assemblyName == null || a.GetName().Name == assemblyName)
                    .Select(a => a.GetType(typeName))
                    .FirstOrDefault(t => t != null);
                return type != null && baseType.IsAssignableFrom(type) ? type : throw new JsonSerializationException($"'{typeName}' is not a {baseType.Name}.");
            }

            public void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                assemblyName = serializedType.Assembly.GetName().Name;
                typeName = serializedType.FullName;
            }
        }

        private sealed class NewtonsoftJsonBodyModelBinder : IModelBinder
        {
            public async Task BindModelAsync(ModelBindingContext bindingContext)
            {
                var httpContext = bindingContext.HttpContext;
                var modelName = bindingContext.ModelName ?? string.Empty;
                using var reader = new StreamReader(httpContext.Request.Body, Encoding.UTF8, true, 4096, true);
                var body = await reader.ReadToEndAsync(httpContext.RequestAborted).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(body))
                {
                    bindingContext.ModelState.AddModelError(modelName, "A non-empty request body is required.");
                    return;
                }

                try
                {
                    var settings = GetSettings(httpContext.RequestServices);
                    if (bindingContext.ModelType.IsAbstract)
                    {
                        // An abstract body is named by its "$type" (as TypeNameHandling.Auto writes it); only its subclasses are accepted.
                        settings = new JsonSerializerSettings(settings) { TypeNameHandling = TypeNameHandling.Auto, MetadataPropertyHandling = MetadataPropertyHandling.ReadAhead, SerializationBinder = new SubclassBinder(bindingContext.ModelType) };
                    }

                    bindingContext.Result = ModelBindingResult.Success(JsonConvert.DeserializeObject(body, bindingContext.ModelType, settings));
                }
                catch (JsonException exception)
                {
                    bindingContext.ModelState.AddModelError(modelName, exception.Message);
                }
            }
        }
    }
}
