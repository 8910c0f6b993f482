// Stand-in for the platform's web pipeline helpers: the context handed to modules when the host
// builds its request pipeline, and UsePhysicalSpa, which serves a browser client from a folder.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace Lordetro.Em2s.Application.Web
{
    public class ApplicationPipelineConfigurationContext
    {
        public ApplicationPipelineConfigurationContext(IApplicationBuilder applicationBuilder)
        {
            ApplicationBuilder = applicationBuilder ?? throw new ArgumentNullException(nameof(applicationBuilder));
        }

        public IApplicationBuilder ApplicationBuilder { get; }
    }

    public static class ApplicationBuilderExtensions
    {
        private static readonly PathString ApiPath = new PathString("/api");

        // Serves the files of physicalRoot under requestPath, with index.html as the default file and as the
        // answer to any other GET under requestPath that nothing else answered (client-side routes).
        // A missing folder adds nothing; /api/* is never served from the folder.
        public static IApplicationBuilder UsePhysicalSpa(this IApplicationBuilder app, string requestPath, string physicalRoot)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            if (string.IsNullOrWhiteSpace(physicalRoot) || !Directory.Exists(physicalRoot))
            {
                return app;
            }

            var root = Path.GetFullPath(physicalRoot);
            var path = ToPathString(requestPath);
            var fileProvider = new PhysicalFileProvider(root);
            var indexFile = Path.Combine(root, "index.html");

            app.UseWhen(
                context => !context.Request.Path.StartsWithSegments(ApiPath, StringComparison.OrdinalIgnoreCase)
                    && (!path.HasValue || context.Request.Path.StartsWithSegments(path, StringComparison.OrdinalIgnoreCase)),
                branch =>
                {
                    branch.UseDefaultFiles(new DefaultFilesOptions { FileProvider = fileProvider, RequestPath = path });
                    branch.UseStaticFiles(new StaticFileOptions { FileProvider = fileProvider, RequestPath = path });
                    branch.Use(async (context, next) =>
                    {
                        await next();

                        if (context.Response.StatusCode == StatusCodes.Status404NotFound
                            && !context.Response.HasStarted
                            && context.GetEndpoint() == null
                            && HttpMethods.IsGet(context.Request.Method)
                            && !Path.HasExtension(context.Request.Path.Value)
                            && File.Exists(indexFile))
                        {
                            context.Response.StatusCode = StatusCodes.Status200OK;
                            context.Response.ContentType = "text/html; charset=utf-8";
                            await context.Response.SendFileAsync(indexFile);
                        }
                    });
                });

            return app;
        }

        private static PathString ToPathString(string requestPath)
        {
            var trimmed = (requestPath ?? string.Empty).Trim().TrimEnd('/');
            if (trimmed.Length == 0)
            {
                return PathString.Empty;
            }

            return new PathString(trimmed.StartsWith('/') ? trimmed : "/" + trimmed);
        }
    }
}
